/*
 * Converts the file payloads of custom values between the GZip-compressed bytes kept in storage
 * and raw bytes. The public extensions first check that the owner is a file type (a CustomField by
 * its ValueType id, a CustomMetaData by its DataType) and then call the private Compress or
 * Decompress overloads, which rewrite each CustomValue's File in place. Decompressing also resets
 * ContentType from the value and the restored bytes through MimeTypes. The byte-level helpers
 * return null or empty arrays unchanged and send all other arrays to GZipCompressor.
 * CompressNewCustomValuesFileBase64 decodes changed Base64 uploads into File first, so the same
 * pass compresses them.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Utils;
using System;
using System.Linq;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Custom values with File type are stored in database with a GZIP compression in order to save space.
    /// These methods allow to get the value with file in non-compressed format. (decompress)
    /// </summary>
    internal static class CustomValuesExtension
    {
        /// <summary>
        /// This method should be callend on the repository item (logview, flow, stream)
        /// in the Manager that will insert or update the repository item.
        /// </summary>
        /// <param name="item">The respostory item (logview, flow, stream)</param>
        /// <returns>The logview, stream or flow with the customvalues compressed</returns>
        public static T CompressNewCustomValuesFileBase64<T>(this T item) where T : IRepositoryItem
        {
            // With no CustomMetaDatas the item is returned untouched.
            if (item.CustomMetaDatas != null)
            {
                foreach (var customMetaData in item.CustomMetaDatas)
                {
                    if (customMetaData.DataType == CustomMetaDataType.CustomFile)
                    {
                        foreach (var cv in customMetaData.CustomValues)
                        {
                            // Only values flagged FileChanged that carry Base64 text are decoded;
                            // every other value keeps the File bytes it already has.
                            if (cv.FileChanged && cv.FileBase64 != null)
                            {
                                cv.File = Convert.FromBase64String(cv.FileBase64);
                            }
                        }
                    }
                }
                // This pass covers every value of each CustomFile entry, including values whose
                // File was not decoded above. Compression rewrites each CustomValue's File in
                // place, so the entries change even though ForEach does not keep the returned
                // object.
                item.CustomMetaDatas.ForEach(cmd => cmd = cmd.CompressCustomValuesFile());
            }
            return item;
        }

        /// <summary>
        /// A null field is returned as null. The file-type check is repeated inside Compress, so
        /// fields of other types pass through unchanged.
        /// </summary>
        public static CustomField CompressCustomValuesFile(this CustomField customField)
        {
            if (customField != null && customField.ValueType.CustomFieldTypeId == (int)CustomValueType.File) customField = customField.Compress();
            return customField;
        }

        public static CustomMetaData CompressCustomValuesFile(this CustomMetaData customMetaData)
        {
            if (customMetaData != null && customMetaData.DataType == CustomMetaDataType.CustomFile) customMetaData = customMetaData.Compress();
            return customMetaData;
        }

        public static CustomField DecompressCustomValuesFile(this CustomField customField)
        {
            if (customField != null && customField.ValueType.CustomFieldTypeId == (int)CustomValueType.File) customField = customField.Decompress();
            return customField;
        }

        public static CustomMetaData DecompressCustomValuesFile(this CustomMetaData customMetaData)
        {
            if (customMetaData != null && customMetaData.DataType == CustomMetaDataType.CustomFile) customMetaData = customMetaData.Decompress();
            return customMetaData;
        }

        public static CustomValue CompressFile(this CustomValue customValue)
        {
            // Compresses when the value's type id is File or whenever it holds File bytes.
            if ((customValue != null && customValue.ValueType != null && customValue.ValueType.CustomFieldTypeId == (int)CustomValueType.File) || customValue.File != null) customValue.File = customValue.File.Compress();
            return customValue;
        }

        public static CustomValue DecompressFile(this CustomValue customValue)
        {
            if ((customValue != null && customValue.ValueType != null && customValue.ValueType.CustomFieldTypeId == (int)CustomValueType.File) || customValue.File != null)
            {
                customValue.File = customValue.File.Decompress();
                // ContentType is computed after decompression because MimeTypes reads the restored
                // bytes together with Value.
                customValue.ContentType = MimeTypes.GetContentType(customValue.Value, customValue.File);
            }
            return customValue;
        }

        /// <summary>
        /// Compress the file inside the CustomField Object
        /// </summary>
        /// <param name="customField"></param>
        /// <returns>CustomField with compressed file</returns>
        private static CustomField Compress(this CustomField customField)
        {
            // A field with a null or empty CustomValues collection is returned as is.
            if (customField.CustomValues != null && customField.ValueType.CustomFieldTypeId == (int)CustomValueType.File && customField.CustomValues.Count > 0)
            {
                customField.CustomValues.ToList().ForEach(cv => cv.File = cv.File.Compress());
            }
            return customField;
        }

        private static CustomMetaData Compress(this CustomMetaData customMetaData)
        {
            if (customMetaData.CustomValues != null && customMetaData.DataType == CustomMetaDataType.CustomFile && customMetaData.CustomValues.Count > 0)
            {
                customMetaData.CustomValues.ForEach(cv => cv.File = cv.File.Compress());
            }
            return customMetaData;
        }

        /// <summary>
        /// Decompress the file inside the CustomField Object
        /// </summary>
        /// <param name="customField"></param>
        /// <returns>CustomField with decompressed file</returns>
        private static CustomField Decompress(this CustomField customField)
        {
            if (customField.CustomValues != null && customField.ValueType.CustomFieldTypeId == (int)CustomValueType.File && customField.CustomValues.Count > 0)
            {
                customField.CustomValues.ToList().ForEach(cv =>
                {
                    // The order matters: the content type on the next line must be worked out from
                    // the decompressed bytes, not from the GZip stream.
                    cv.File = cv.File.Decompress();
                    cv.ContentType = MimeTypes.GetContentType(cv.Value, cv.File);
                });
            }
            return customField;
        }

        private static CustomMetaData Decompress(this CustomMetaData customMetaData)
        {
            if (customMetaData.CustomValues != null && customMetaData.DataType == CustomMetaDataType.CustomFile && customMetaData.CustomValues.Count > 0)
            {
                customMetaData.CustomValues.ForEach(cv =>
                {
                    cv.File = cv.File.Decompress();
                    cv.ContentType = MimeTypes.GetContentType(cv.Value, cv.File);
                });
            }
            return customMetaData;
        }

        private static byte[] Compress(this byte[] file)
        {
            // Null and zero-length arrays skip GZipCompressor. For example, an empty array comes
            // back as the same empty array.
            if (file != null && file.Length > 0)
            {
                return GZipCompressor.Compress(file);
            }
            return file;
        }

        private static byte[] Decompress(this byte[] file)
        {
            // As with Compress, null or empty input is returned unchanged, so values with no file
            // never reach the decompressor.
            if (file != null && file.Length > 0)
            {
                return GZipCompressor.Decompress(file);
            }
            return file;
        }
    }
}
