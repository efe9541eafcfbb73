/*
 * Reads a zip archive named at construction and collects names of items excluded during
 * conversion, plus error messages, for an output report. Import deserializes the first JSON entry
 * into a baselineexport model, and ImportAttachment returns another entry's bytes as Base64; each
 * call opens the archive again. The Add methods append to lists that the Get methods return as
 * they are, so callers see later additions and any changes they make themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Newtonsoft.Json;
using Config = VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using Models = VALRITO.Velbenor.BIPtoIMConverter.Models;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public class Importer
    {
        private readonly List<string> _orphanServices;
        private readonly List<string> _systems;
        private readonly List<string> _integrations;
        private readonly List<string> _errors;
        private readonly string _filename;
        /// <summary>
        /// Leaves _filename null, so an instance built this way only collects report entries;
        /// Import and ImportAttachment need the filename constructor.
        /// </summary>
        public Importer()
        {
            _orphanServices = new List<string>();
            _systems = new List<string>();
            _integrations = new List<string>();
            _errors = new List<string>();
        }

        public Importer(string filename)
        {
            _filename = filename;
            _errors = new List<string>();
            _integrations = new List<string>();
            _orphanServices = new List<string>();
            _systems = new List<string>();
        }

        public void AddError(string error)
        {
            _errors.Add(error);
        }

        public void AddExcludedIntegrationNamesToOutputReport(string integrationName)
        {
            _integrations.Add(integrationName);
        }

        public List<string> GetExcludedIntegrationNames()
        {
            return _integrations;
        }

        public List<string> GetErrors()
        {
            return _errors;
        }

        /// <summary>
        /// Takes the first entry, in archive order, whose name contains ".json" anywhere,
        /// deserializes it as baselineexport and outputs its name with the folder path removed.
        /// When no entry matches, the method throws instead of returning.
        /// </summary>
        public Models.baselineexport Import(out string filename)
        {
            using (ZipFile zip = ZipFile.Read(_filename))
            {
                foreach (ZipEntry e in zip)
                {
                    if (e.FileName.Contains(".json"))
                    {
                        string strBaseline;
                        using (var stream = new MemoryStream())
                        {
                            e.Extract(stream);
                            stream.Position = 0;
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                strBaseline = sr.ReadToEnd();
                                sr.Close();
                            }
                        }

                        filename = Path.GetFileName(e.FileName);

                        // Only this first matching entry is read; any later JSON entries in the
                        // archive are ignored.
                        return JsonConvert.DeserializeObject<Models.baselineexport>(strBaseline);
                    }
                }
            }
            throw new Exception("no json found in zip");
        }
        /// <summary>
        /// Returns the content of the entry whose full path matches name, encoded as Base64 so
        /// binary attachments travel as text; throws when nothing matches.
        /// </summary>
        public string ImportAttachment(string name)
        {
            using (ZipFile zip = ZipFile.Read(_filename))
            {
                foreach (ZipEntry e in zip)
                {
                    // Compares the whole entry path, folders included, ignoring case, so
                    // "Docs/a.pdf" does not match "a.pdf".
                    if (string.Compare(e.FileName, $"{name}", true) == 0)
                    {
                        using (var stream = new MemoryStream())
                        {
                            e.Extract(stream);
                            stream.Position = 0;

                            using (MemoryStream ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                return Convert.ToBase64String(ms.ToArray());
                            }
                        }

                    }
                }
            }
            throw new Exception($"no Attachment with name \"{name}\" found in zip");
        }

        /// <summary>
        /// Orphan services, excluded systems and excluded integrations go to separate lists, each
        /// in the order reported, duplicates kept.
        /// </summary>
        internal void AddExcludedOrphanServicesToOutputReport(string serviceName)
        {
            _orphanServices.Add(serviceName);
        }
        public List<string> GetExcludedOrphanServices()
        {
            return _orphanServices;
        }

        internal void AddExcludedSystemsToOutputReport(string systemName)
        {
            _systems.Add(systemName);
        }

        public List<string> GetExcludedSystems()
        {
            return _systems;
        }

    }
}
