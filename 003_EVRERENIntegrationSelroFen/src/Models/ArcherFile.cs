/*
 * Holds a file's name and raw bytes, filled from disk through FromFile or left empty when built
 * from an id, and writes them back with ToFile. Read and write failures are rethrown as plain
 * exceptions whose message carries the path and the original message, but not the original
 * exception itself. ToJSON adds the failure flags, byte count and name to the base JSON object,
 * leaving out the bytes themselves.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace EVREREN.Integration.SelroFen.Models
{
    public class ArcherFile : ArcherSelectedObject
    {
        private static string ObjectType = "ArcherFile";
        public bool APIFailure { get; set; }

        public string APIErrorMessage { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TrackingValue { get; set; } = string.Empty;

        public byte[] Bytes { get; set; } = new byte[] { };

        public ArcherFile(int id)
        {
            Id = id;
        }

        public ArcherFile(string FilePath)
        {
            // Takes only the file name part of the path as Name, so "C:/in/a.txt" gives "a.txt".
            FromFile(FilePath, Path.GetFileName(FilePath));
        }

        public ArcherFile(string FilePath,string Name)
        {
            FromFile(FilePath, Name);
        }

        public void FromFile(string FilePathName, string FileName)
        {
            Name = FileName;
            try
            {
                Bytes = File.ReadAllBytes(FilePathName);
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to Read in File '{FilePathName}', Error: {e.Message}");
            }
        }

        public void ToFile()
        {
            try
            {
                // Name is used directly as the target path, so a bare name is resolved against the
                // current working directory.
                File.WriteAllBytes(Name, Bytes);
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to Write To File '{Name}', Error: {e.Message}");
            }
        }

        public void ToFile(string FilePath)
        {
            try
            {
                // Joins with a forward slash, so "out" and "a.txt" give "out/a.txt", while a
                // FilePath ending in a slash gives a doubled separator.
                File.WriteAllBytes($"{FilePath}/{Name}", Bytes);
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to Write To File '{FilePath}/{Name}', Error: {e.Message}");
            }
        }
        public override JObject ToJSON()
        {
            JObject j = BaseJsonObject(ObjectType);
            j.Add("APIFailure", APIFailure);
            j.Add("APIErrorMessage", APIErrorMessage);
            // Reports the length only; a file built from an id reports 0.
            j.Add("SizeInBytes", Bytes.Length);
            j.Add("Name", Name);
            return j;
        }
    }
}
