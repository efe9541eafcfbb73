/*
 * Turns imported item data into CustomMetaData entries: a summary, attachments of several kinds,
 * and typed custom fields such as text, link, select, checkbox and table fields. AddAttachments
 * reads each attachment through the Importer and reports problems with importer.AddError instead
 * of stopping, except for a canvas that cannot be rendered, which throws. Canvas attachments hold
 * SVG markup; image references inside it are replaced with embedded PNGs from assembly resources,
 * and the result is drawn to a PNG with the Svg library. AddCustomMetaData and
 * AddCommonCustomMetaData build per-item fields, and AddUniqueCustomMetaData merges them into one
 * shared list by unique name.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Comparers;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Gen = VALRITO.Libraries.Common.Generic;
using CN = VALRITO.Velbenor.BIPtoIMConverter.Helpers.ConverterHelper;
using VALRITO.Libraries.Common.Generic;
using Svg;

namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    /// <summary>
    /// Extension helpers that append CustomMetaData entries to a caller-owned list; none of them
    /// clears or reorders what the list already holds.
    /// </summary>
    public static class landscapeHelper
    {
        /// <summary>
        /// Appends one String entry named "Summary" holding the given text as its only value, even
        /// when the text is null or empty.
        /// </summary>
        public static void CreateSummary(this List<CustomMetaData> customMetaDatas, string summary)
        {
            customMetaDatas.Add(new CustomMetaData
            {
                Name = "Summary",
                DataType = CustomMetaDataType.String,
                RepositoryTypes = CustomMetaDataRepositoryTypes.All,
                CustomValues = new List<CustomValue>
                {
                    new CustomValue { Value = summary }
                }
            });
        }
        /// <summary>
        /// Sorts attachments into three groups by type: files, images and canvases go to one
        /// Attachment entry; links (including failed file imports) become separate Link entries;
        /// text notes are joined into a single String entry. Nothing is added when the list is null
        /// or empty, and an entry is added only if its group got at least one value.
        /// </summary>
        public static void AddAttachments(this List<CustomMetaData> customMetaDatas, List<attachment> attachments, Importer importer)
        {
            // A null or empty list adds nothing, not even empty containers.
            if (attachments != null && attachments.Count > 0)
            {
                // Accumulates imported file content; added to the output only if at least one
                // attachment imported or rendered.
                CustomMetaData cmdAtt = new CustomMetaData
                {
                    Name = "Attachment",
                    DataType = CustomMetaDataType.Attachment,
                    RepositoryTypes = CustomMetaDataRepositoryTypes.All,
                    CustomValues = new List<CustomValue>()
                };
                // Only collects link values; it is never added itself, because each link is later
                // split into its own entry.
                CustomMetaData cmdAttLink = new CustomMetaData
                {
                    Name = "Attachment Link",
                    DataType = CustomMetaDataType.Link,
                    RepositoryTypes = CustomMetaDataRepositoryTypes.All,
                    CustomValues = new List<CustomValue>()
                };
                // Collects "name: text" lines, later merged into one value.
                CustomMetaData cmdAttText = new CustomMetaData
                {
                    Name = "Attachment Text",
                    DataType = CustomMetaDataType.String,
                    RepositoryTypes = CustomMetaDataRepositoryTypes.All,
                    CustomValues = new List<CustomValue>()
                };
                // Types are compared case-sensitively, so "File" would fall through to the
                // unknown-type error.
                foreach (var a in attachments)
                {
                    // These four types are all treated as files to import by path.
                    if (a.type == "file" || a.type == "image" || a.type == "implementation overview" || a.type == "integration overview") { 
                        try
                        {
                            // Any exception from the import falls into the catch below rather than
                            // stopping the loop.
                            var base64 = importer.ImportAttachment(a.path);
                            var name = a.name;
                            cmdAtt.CustomValues.Add(new CustomValue { Value = name, FileBase64 = base64, FileChanged = true });
                        }
                        catch
                        {
                            // A path that still parses as a URI is kept as a link, with the
                            // description marking it invalid; anything else is only reported and
                            // dropped.
                            if (Uri.TryCreate(a.path, UriKind.RelativeOrAbsolute, out _))
                            {
                                importer.AddError($"[Invalid attachment, converted to link] name: {a.name}, path: {a.path}");
                                cmdAttLink.CustomValues.Add(new CustomValue { Value = a.path, Description = $"[Invalid Attachment] {a.name}" });
                            }
                            else
                            {
                                importer.AddError($"[Invalid attachment, skipped] name: {a.name}, path: {a.path}");
                            }
                        }
                    }
                     else if (a.type == "canvas")
                    {
                        // For a canvas, a.path holds SVG markup rather than a path; the steps
                        // below rewrite its image references and render it.
                        var base64 = "";
                        // Finds image hrefs that carry a direction= query value and captures that
                        // value in group 1.
                        var matches = Regex.Matches(a.path, "xlink:href=\"[\\/\\w-\\?=\\&;]{0,}direction=([\\w]{0,})[\\/\\w-\\?=\\&;]{0,}\"");

                        // Maps each distinct href text to its data-URI replacement, so each href
                        // is resolved once no matter how often it appears.
                        Dictionary<string, string> matchReplacements = new Dictionary<string, string>();
                        foreach (Match m in matches)
                        {
                            // Captures[0] is the whole match, so the key is the full
                            // xlink:href="..." text.
                            if (!matchReplacements.ContainsKey(m.Captures[0].Value))
                            {
                                var direction = m.Groups[1].Value;
                                // Direction names compare case-insensitively; "left", an empty
                                // value, "null" and "service-left" all get the "left" image.
                                if (string.Compare(direction, "left", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("left"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "MessageFlowRight", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("MessageFlowRight"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "MessageFlowLeft", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("MessageFlowLeft"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "MessageFlowBoth", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("MessageFlowBoth"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "", true) == 0 || string.Compare(direction, "null", true) == 0)
                                {
                                    // An empty or literal "null" direction falls back to the
                                    // "left" image.
                                    string base64String = Convert.ToBase64String(GetImage("left"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "service-left", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("left"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else
                                {
                                    // An unknown direction is reported and its href is left
                                    // unchanged in the SVG.
                                    importer.AddError($"Missing direction type '{direction}' for SVG canvas");
                                }
                            }
                        }
                        // Second pass: hrefs pointing straight at a baseline-canvas PNG, capturing
                        // the file name without extension.
                        matches = Regex.Matches(a.path, 
                            "xlink:href=\"\\/integration-portal\\/static\\/images\\/baseline-canvas\\/([\\w-]{0,})\\.png\"");
                        foreach (Match m in matches)
                        {
                            if (!matchReplacements.ContainsKey(m.Captures[0].Value))
                            {
                                // An href already mapped by the first pass keeps that mapping.
                                var direction = m.Groups[1].Value;
                                // Here both "contract-left" and "service-left" use the
                                // MessageFlowLeft image, unlike the first pass, where
                                // "service-left" uses "left".
                                if (string.Compare(direction, "contract-left", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("MessageFlowLeft"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else if (string.Compare(direction, "service-left", true) == 0)
                                {
                                    string base64String = Convert.ToBase64String(GetImage("MessageFlowLeft"));
                                    matchReplacements.Add(m.Captures[0].Value, $"xlink:href=\"data:image/png;base64,{base64String}\"");
                                }
                                else
                                {
                                    importer.AddError($"Missing direction type '{direction}' for SVG canvas");
                                }
                            }
                        }
                        // Replace swaps every occurrence of each key, so one mapping covers
                        // repeated hrefs.
                        var newSvg = a.path;
                        foreach (var x in matchReplacements)
                        {
                            newSvg = newSvg.Replace(x.Key, x.Value);
                        }
                        try
                        {
                            // The rewritten SVG is parsed from an in-memory stream and drawn to a
                            // bitmap, then saved as PNG to get the base64 content.
                            using (var stream = GenerateStreamFromString(newSvg))
                            {
                                var svgDocument = SvgDocument.Open<SvgDocument>(stream);
                                var bitmap = svgDocument.Draw();
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                                    base64 = Convert.ToBase64String(ms.ToArray());
                                }
                            }
                            var name = a.name;
                            cmdAtt.CustomValues.Add(new CustomValue { Value = name, FileBase64 = base64, FileChanged = true });
                        }
                        catch (Exception e)
                        {
                            String aname = a.name;
                            String apath = a.path;
                            String atype = a.type;
                            // Unlike file imports, a canvas that cannot be rendered throws,
                            // carrying name, type and SVG text, and ends the whole call.
                            throw new Exception("Svg attachment error:" + Environment.NewLine + 
                                "Name:'" + aname + 
                                Environment.NewLine + "Type:'" + atype +
                                Environment.NewLine + "Path:'" + apath + 
                                Environment.NewLine + "'"
                                , e);
                        }
                    }
                    else if (a.type == "text")
                    {
                        // Text attachments keep their body in path; each becomes a "name: text"
                        // line.
                        cmdAttText.CustomValues.Add(new CustomValue { Value = $"{a.name}: {a.path}"});
                    }
                    else if (a.type == "link")
                    {
                        // The link target is the path and its label is the attachment name.
                        cmdAttLink.CustomValues.Add(new CustomValue { Value = a.path, Description = a.name });
                    }
                    else
                    {
                        // Unknown types are reported and skipped, so the loop continues.
                        importer.AddError($"Missing attachment type: '{a.type}'");
                    }
                }
                // Files, images and rendered canvases are stored together as values of one
                // Attachment entry.
                if (cmdAtt.CustomValues.Count > 0)
                {
                    customMetaDatas.Add(cmdAtt);
                }
                if (cmdAttLink.CustomValues.Count > 0)
                {
                    // Each link gets its own Link entry; for three links the names are "Attachment
                    // Link", "Attachment Link 2" and "Attachment Link 3".
                    for (int i = 0; i < cmdAttLink.CustomValues.Count; i++)
                    {
                        string name = "Attachment Link";
                        if(i > 0)
                        {
                            name = $"{name} {i+1}";
                        }
                        customMetaDatas.Add(new CustomMetaData
                        {
                            Name = name,
                            DataType = CustomMetaDataType.Link,
                            RepositoryTypes = CustomMetaDataRepositoryTypes.All,
                            CustomValues = new List<CustomValue>()
                            {
                                cmdAttLink.CustomValues[i]
                            }
                        });
                    }
                }
                if (cmdAttText.CustomValues.Count > 0)
                {
                    // All text lines are collapsed into one value, which replaces the list.
                    cmdAttText.CustomValues = new List<CustomValue>()
                    {
                        new CustomValue
                        {
                            // Aggregate puts each next value in front, so the lines come out in
                            // reverse order: A, B, C become "C\r\nB\r\nA".
                            Value = cmdAttText.CustomValues.Select(cv => cv.Value).Aggregate((ep, next) => $"{next}\r\n{ep}")
                        }
                    };
                    customMetaDatas.Add(cmdAttText);
                }
            }
        }
        
        /// <summary>
        /// Returns a stream over the string's bytes positioned at the start, or null for a null or
        /// empty string.
        /// </summary>
        static Stream GenerateStreamFromString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            else
            {
                // The writer uses its default encoding; it is flushed so the bytes reach the
                // stream before the position is reset.
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                // Rewinding lets the reader start at the first byte instead of at the end just
                // written.
                stream.Position = 0;
                return stream;
            }
        }
        /// <summary>
        /// Loads a PNG embedded in this assembly by short name and returns its raw bytes, which
        /// callers turn into base64 data URIs.
        /// </summary>
        static byte[] GetImage(string name)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The short name is placed into a fixed resource path ending in ".png", so it must
                // match an embedded file name exactly.
                var asb = GetStream($@"VALRITO.Velbenor.BIPtoIMConverter.Images.{name}.png", Assembly.GetAssembly(typeof(landscapeHelper)));
                asb.CopyTo(ms);

                return ms.ToArray();
            }
        }
        /// <summary>
        /// Opens a manifest resource stream and wraps any failure in an exception naming the
        /// resource and assembly.
        /// </summary>
        static Stream GetStream(string resourceName, Assembly assembly)
        {
            Stream stream = null;
            try
            {
                // GetManifestResourceStream returns null when the resource does not exist; the
                // Flush call then throws, so a missing resource surfaces as the wrapped exception
                // below.
                stream = assembly.GetManifestResourceStream(resourceName);
                stream.Flush();
                return stream;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to get resource with name = '" + resourceName + "' from Assembly '" + assembly.GetName()?.ToString(), e);
            }
        }

        /// <summary>
        /// Returns true when the entry counts as empty, without changing it. Select-like and
        /// Attachment types are empty only with no values; every other type is also empty when its
        /// first value is null or whitespace, e.g. a String entry whose only value is " ".
        /// </summary>
        internal static bool RemoveCustomMetaDataIfEmpty(CustomMetaData cmd)
        {
            // A null CustomValues list is not handled and would throw on Count.
            switch (cmd.DataType)
            {
                case CustomMetaDataType.MultiSelect:
                case CustomMetaDataType.Select:
                case CustomMetaDataType.SelectColor:
                    if (cmd.CustomValues.Count > 0)
                    {
                        return false;
                    }
                    return true;
                case CustomMetaDataType.Attachment:
                    if(cmd.CustomValues.Count > 0)
                    {
                        return false;
                    }
                    return true;
                // Other types are judged only by their first value; later values are not checked.
                default:
                    if(cmd.CustomValues.Count > 0 && !string.IsNullOrWhiteSpace(cmd.CustomValues.First().Value))
                    {
                        return false;
                    }
                    return true;
            }
        }
        /// <summary>
        /// Builds Select and MultiSelect entries from the options in selectValues, ignoring the
        /// item's data. Other field types are skipped without an error, and a null input list adds
        /// nothing.
        /// </summary>
        public static void AddCommonCustomMetaData(this List<CustomMetaData> customMetaDatas, List<customMetaData> customMetaData, CustomMetaDataRepositoryTypes customMetaDataRepositoryTypes)
        {
            if(customMetaData == null)
            {
                return;
            }
            foreach (var cmdInputItem in customMetaData)
            {
                // Items for which CN.FiledToExclude is true for the name are skipped.
                if (CN.FiledToExclude(cmdInputItem.name))
                {
                    continue;
                }
                // "select" becomes a Select entry whose values are the trimmed non-blank options.
                if (cmdInputItem.type == "select")
                {
                    CustomMetaData cmd = new CustomMetaData
                    {
                        Name = cmdInputItem.name,
                        DataType = CustomMetaDataType.Select,
                        RepositoryTypes = customMetaDataRepositoryTypes,
                        CustomValues = new List<CustomValue>()
                    };
                    if (cmdInputItem.selectValues != null)
                    {
                        foreach (string opt in cmdInputItem.selectValues)
                        {
                            if (!string.IsNullOrWhiteSpace(opt))
                            {
                                cmd.CustomValues.Add(new CustomValue { Value = opt.Trim() });
                            }
                        }
                    }
                    // Added even when no options survived, so the entry can have zero values.
                    customMetaDatas.Add(cmd);
                }
                else if (cmdInputItem.type == "checkboxes")
                {
                    // "checkboxes" maps to MultiSelect and takes its options the same way as
                    // "select".
                    CustomMetaData cmd = new CustomMetaData
                    {
                        Name = cmdInputItem.name,
                        DataType = CustomMetaDataType.MultiSelect,
                        RepositoryTypes = customMetaDataRepositoryTypes,
                        CustomValues = new List<CustomValue>()
                    };
                    if (cmdInputItem.selectValues != null)
                    {
                        // Every non-blank option from selectValues becomes a value, trimmed.
                        foreach (string opt in cmdInputItem.selectValues)
                        {
                            if (!string.IsNullOrWhiteSpace(opt))
                            {
                                cmd.CustomValues.Add(new CustomValue { Value = opt.Trim() });
                            }
                        }
                    }
                    customMetaDatas.Add(cmd);
                }

            }
        }
        /// <summary>
        /// Builds per-item entries from the item's own data for the textField, table, link, select
        /// and checkboxes types; any other type is reported with myName. Most types are added even
        /// without a value, but a table is added only when it has at least one column and one
        /// non-blank row.
        /// </summary>
        public static void AddCustomMetaData(this List<CustomMetaData> customMetaDatas, List<customMetaData> customMetaData, CustomMetaDataRepositoryTypes customMetaDataRepositoryTypes, string myName, Importer importer)
        {
            if (customMetaData != null)
            {
                foreach (var cmdInputItem in customMetaData)
                {
                    if (CN.FiledToExclude(cmdInputItem.name))
                    {
                        continue;
                    }
                    // Renames the input item itself, so the caller's object keeps "SystemURL"
                    // after the call.
                    if (Gen.Strings.Compare(cmdInputItem.name, "Endpoints", true))
                    {
                        cmdInputItem.name = "SystemURL";
                    }
                    // Blank text gives an entry with no values rather than no entry.
                    if (cmdInputItem.type == "textField")
                    {
                        CustomMetaData cmd = new CustomMetaData
                        {
                            Name = cmdInputItem.name,
                            DataType = CustomMetaDataType.String,
                            RepositoryTypes = customMetaDataRepositoryTypes,
                            CustomValues = new List<CustomValue>()
                        };
                        if (!string.IsNullOrWhiteSpace((string)cmdInputItem.data))
                        {
                            cmd.CustomValues.Add(new CustomValue { Value = (string)cmdInputItem.data });
                        }
                        customMetaDatas.Add(cmd);
                    }
                    else if (cmdInputItem.type == "table")
                    {
                        // Both flags must end up true for the table to be kept.
                        bool hasValues = false;
                        bool hasColumns = false;
                        CustomMetaData cmd = new CustomMetaData
                        {
                            Name = cmdInputItem.name,
                            DataType = CustomMetaDataType.Table,
                            RepositoryTypes = customMetaDataRepositoryTypes,
                            CustomValues = new List<CustomValue>()
                        };
                        // A null data value skips building the table, and the flags then keep the
                        // entry out of the list.
                        if (cmdInputItem.data != null)
                        {
                            CustomMetaDataValueTable cmdvt = new CustomMetaDataValueTable();
                            // The data is expected to be a JSON array of objects; each object is
                            // one row and each property is one cell.
                            foreach (JToken arrayItem in (JArray)cmdInputItem.data)
                            {
                                List<string> row = new List<string>();
                                // Cells are appended in the object's property order, not placed by
                                // column index.
                                foreach (JProperty array in arrayItem)
                                {
                                    string tableHeader = array.Name;
                                    // A "Contract" column is renamed "Service" before its column
                                    // lookup.
                                    if (Gen.Strings.Compare(array.Name, "Contract"))
                                    {
                                        tableHeader = "Service";
                                    }
                                    string value = (string)array.Value;
                                    // A column is created the first time any row uses that header.
                                    if (!cmdvt.ContainsColumn(tableHeader))
                                    {
                                        hasColumns = true;
                                        cmdvt.AddColumn(tableHeader);
                                    }
                                    // Blank or whitespace cells are stored as "" so the row keeps
                                    // one entry per property.
                                    if(!string.IsNullOrWhiteSpace(value))
                                    {
                                        row.Add(value);
                                    }
                                    else
                                    {
                                        row.Add("");
                                    }
                                }
                                // A row whose cells are all blank is dropped.
                                if (row.Any(v => !string.IsNullOrWhiteSpace(v)))
                                {
                                    hasValues = true;
                                    cmdvt.AddRow(row);
                                }
                            }
                            // The whole table is stored as one JSON value, e.g.
                            // {"Columns":[{"Name":"Service"}],"Data":[["X"]]}.
                            cmd.CustomValues.Add(new CustomValue { Value = JsonConvert.SerializeObject(cmdvt) });
                        }
                        if (hasColumns && hasValues)
                        {
                            customMetaDatas.Add(cmd);
                        }
                        
                    }
                    else if (cmdInputItem.type == "link")
                    {
                        // Link, select and checkboxes take a single value from data; select and
                        // checkboxes trim it, link and textField do not.
                        CustomMetaData cmd = new CustomMetaData
                        {
                            Name = cmdInputItem.name,
                            DataType = CustomMetaDataType.Link,
                            RepositoryTypes = customMetaDataRepositoryTypes,
                            CustomValues = new List<CustomValue>()
                        };
                        if (!string.IsNullOrWhiteSpace((string)cmdInputItem.data))
                        {
                            cmd.CustomValues.Add(new CustomValue { Value = (string)cmdInputItem.data });
                        }
                        customMetaDatas.Add(cmd);
                    }
                    else if (cmdInputItem.type == "select")
                    {
                        CustomMetaData cmd = new CustomMetaData
                        {
                            Name = cmdInputItem.name,
                            DataType = CustomMetaDataType.Select,
                            RepositoryTypes = customMetaDataRepositoryTypes,
                            CustomValues = new List<CustomValue>()
                        };
                        if (!string.IsNullOrWhiteSpace((string)cmdInputItem.data))
                        {
                            cmd.CustomValues.Add(new CustomValue { Value = ((string)cmdInputItem.data).Trim() });
                        }
                        customMetaDatas.Add(cmd);
                    }
                    else if (cmdInputItem.type == "checkboxes")
                    {
                        CustomMetaData cmd = new CustomMetaData
                        {
                            Name = cmdInputItem.name,
                            DataType = CustomMetaDataType.MultiSelect,
                            RepositoryTypes = customMetaDataRepositoryTypes,
                            CustomValues = new List<CustomValue>()
                        };
                        if (!string.IsNullOrWhiteSpace((string)cmdInputItem.data))
                        {
                            cmd.CustomValues.Add(new CustomValue { Value = ((string)cmdInputItem.data).Trim() });
                        }
                        customMetaDatas.Add(cmd);
                    }
                    else
                    {
                        // A null type is shown as "[NULL]" in the message.
                        importer.AddError($"Missing customMetaData type: {cmdInputItem.type ?? "[NULL]"}, for {myName}");
                    }
                }
            }
        }

        /// <summary>
        /// One table header, serialized under "Name".
        /// </summary>
        public class CustomMetaDataValueTableColumn
        {
            public string Name { get; set; }
        }
        /// <summary>
        /// Table shape serialized as a field value: a header list and rows of string cells.
        /// </summary>
        public class CustomMetaDataValueTable
        {
            public CustomMetaDataValueTable()
            {
                Columns = new List<CustomMetaDataValueTableColumn>();
                Data = new List<List<string>>();
            }
            public List<CustomMetaDataValueTableColumn> Columns { get; set; }
            public List<List<string>> Data { get; set; }
            /// <summary>
            /// The lookup uses string.Compare with its default culture-sensitive, case-sensitive
            /// rules, so "Service" and "service" are separate columns.
            /// </summary>
            public bool ContainsColumn(string name)
            {
                return Columns.Any(c => string.Compare(c.Name,name) == 0);

            }

            /// <summary>
            /// Does not check for duplicates; callers check ContainsColumn first.
            /// </summary>
            internal void AddColumn(string name)
            {
                Columns.Add(new CustomMetaDataValueTableColumn { Name = name });
            }

            /// <summary>
            /// Stores the row list itself, without copying or checking its length.
            /// </summary>
            internal void AddRow(List<string> row)
            {
                Data.Add(row);
            }
        }
        /// <summary>
        /// Merges one item's entries into a shared list, matching by Standard_UniqueName_Comparer.
        /// A match must have the same DataType or an exception is thrown; otherwise its repository
        /// flags are widened and, for select-like and table types, new values are appended. Entries
        /// with no match are added, some as copies and some as the item's own object.
        /// </summary>
        public static void AddUniqueCustomMetaData(this List<CustomMetaData> customMetaDatas, List<CustomMetaData> itemCustomMetaDatas)
        {
            Standard_UniqueName_Comparer cmdUniqComparer = new Standard_UniqueName_Comparer();
            foreach (CustomMetaData itemCmd in itemCustomMetaDatas)
            {
                if (CN.FiledToExclude(itemCmd.Name))
                {
                    continue;
                }
                // Renamed to lowercase "systemurl" on the item itself before the lookup.
                if (Gen.Strings.Compare(itemCmd.Name, "endpoints", true))
                {
                    itemCmd.Name = "systemurl";
                }
                // The first existing entry the comparer treats as equal is the merge target.
                CustomMetaData cmd = customMetaDatas.FirstOrDefault(c => cmdUniqComparer.Equals(c, itemCmd));
                if (cmd != null)
                {
                    if (itemCmd.DataType != cmd.DataType)
                    {
                        throw new Exception($"Missmatch in DataType on custom Meta data field {itemCmd.Name}, {itemCmd.DataType.ToString()} != {cmd.DataType.ToString()}, please change in the original file!");
                    }
                    // RepositoryTypes works as a flags value; the item's flags are OR'd in, so an
                    // entry used by two repository types keeps both.
                    if (!cmd.RepositoryTypes.HasFlag(itemCmd.RepositoryTypes))
                    {
                        cmd.RepositoryTypes |= itemCmd.RepositoryTypes;
                    }
                    // Only value-list types merge values; for the others the existing entry's
                    // values are kept as they are.
                    switch (itemCmd.DataType)
                    {
                        case CustomMetaDataType.MultiSelect:
                        case CustomMetaDataType.Select:
                        case CustomMetaDataType.SelectColor:
                        case CustomMetaDataType.Table:
                            {
                                // add new values
                                IEnumerable<CustomValue> newValues = itemCmd.CustomValues.Except(cmd.CustomValues, new CustomValue_Data_Comparer(false));
                                // Except builds its set from cmd's values when enumeration starts
                                // and yields distinct items, so duplicates within the item are
                                // added once and the additions do not affect the filter.
                                foreach (CustomValue v in newValues)
                                {
                                    cmd.CustomValues.Add(v);
                                }
                            }
                            break;
                        default:
                            {
                                // No need if value is present
                            }
                            break;
                    }
                    continue;
                }
                // No existing entry matches, so a new one is added according to type.
                switch (itemCmd.DataType)
                {
                    case CustomMetaDataType.MultiSelect:
                    case CustomMetaDataType.Select:
                    case CustomMetaDataType.SelectColor:
                        {
                            // The item's own object is added, so later merges into it change that
                            // same object.
                            customMetaDatas.Add(itemCmd);
                        }
                        break;
                    // Tables are copied with each value and the entry marked active.
                    case CustomMetaDataType.Table:
                        {
                            List<CustomValue> cvs = new List<CustomValue>();
                            foreach (var v in itemCmd.CustomValues)
                            {
                                cvs.Add(new CustomValue { Value = v.Value, IsActive = true });
                            }
                            customMetaDatas.Add(new CustomMetaData
                            {
                                Name = itemCmd.Name,
                                DataType = itemCmd.DataType,
                                RepositoryTypes = itemCmd.RepositoryTypes,
                                CustomValues = cvs,
                                IsActive = true
                            });
                        }
                        break;
                    default:
                        {
                            // Other types keep only their definition: name, type and flags are
                            // copied and values are dropped.
                            customMetaDatas.Add(new CustomMetaData
                            {
                                Name = itemCmd.Name,
                                DataType = itemCmd.DataType,
                                RepositoryTypes = itemCmd.RepositoryTypes,
                                CustomValues = new List<CustomValue>()
                            });
                        }
                        break;
                }
            }
        }
    }
}
