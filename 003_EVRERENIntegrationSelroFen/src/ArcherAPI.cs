/*
 * Wraps an Archer instance's REST and SOAP helpers in one client that also keeps a persistent,
 * optionally encrypted cache of id, GUID and name mappings for applications, levels, fields and
 * values-list values. The constructor builds a default configuration, loads the save file into
 * that JSON object and from there into hashtables, then creates the two helpers, which receive
 * this object. Lookups read the hashtables first; on a miss they run a full metadata sync through
 * the REST helper and try again, so the cache grows over time and is written back through
 * SaveState. Record-returning calls pass their results through the enrichment methods, which fill
 * in whichever of id or GUID is missing on records, fields and selected items. Session values and
 * saved credentials live in the same JSON object as the cache and are saved with it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using EVREREN.Integration.SelroFen.Models;
using Newtonsoft.Json.Linq;
using EVREREN.Integration.Common.Logging;

namespace EVREREN.Integration.SelroFen
{
    /// <summary>
    /// The save file is chosen by URL host and instance name, so two objects built with the same
    /// values read and write the same file.
    /// </summary>
    public class ArcherAPI
    {
        public readonly int m_maxHttpConcurrent = 5;
        public readonly int m_failRetryLimit = 3;

        /// <summary>
        /// Used both as the constructor default and as the value the HttpTimeout getter falls back
        /// to when the stored value is 0.
        /// </summary>
        private const int HTTP_TIMEOUT_MILLISECONDS_DEFAULT = 30000;

        /// <summary>
        /// Caps how many full metadata syncs one cached lookup may trigger; every Get...ById,
        /// Get...ByGuid and Get...From... wrapper compares its retry counter against it.
        /// </summary>
        private const int MAX_GUID_SYNC_RETRIES = 2;

        // MEMBER VARIABLES
        public string ArcherBaseUrl { get; }
        public bool SSLValidation { get; }
        public string PersistentFilePath { get; }
        /// <summary>
        /// Full path of the save file, set once in the constructor from the save folder, the URL
        /// host and the instance name.
        /// </summary>
        public string PersistentFileName
        {
            get;
        }
        public string InstanceName { get; }
        public string HttpUserAgent { get; }

        private int _httpTimeout;

        /// <summary>
        /// A stored value of 0 reads as the 30000 ms default and is written back on first read, so
        /// HttpTimeout = 0 followed by a read gives 30000. Any other value, negative ones included,
        /// is stored and returned as given.
        /// </summary>
        public int HttpTimeout
        {
            get{
                if(_httpTimeout == 0){
                    _httpTimeout = HTTP_TIMEOUT_MILLISECONDS_DEFAULT;    
                }
                
                return _httpTimeout;
            }
            set{
                _httpTimeout = value;
            }
        }

        /// <summary>
        /// Both helpers are created with a reference to this object, and only after the save file
        /// has been loaded.
        /// </summary>
        private ArcherSoapHelper soapHelper;
        private ArcherRestHelper restHelper;

        /// <summary>
        /// Empty means the save file is plain JSON text. Any other value turns on AES encryption of
        /// the file and is required before credentials can be saved or used.
        /// </summary>
        private string PersistentFilePassphrase;

        /// <summary>
        /// GUID keys are stored lower-cased and every id key is stored as a decimal string, so the
        /// tables line up with the JSON property names they are saved under. GuidToId and IdToGuid
        /// hold applications, levels, fields and values-list values together in one key space.
        /// </summary>
        private Hashtable GuidToName;
        /// <summary>
        /// Compares names ignoring case, so 'Risk' and 'risk' are one key. Field names carry a
        /// 'levelId_' prefix, so the same field name can exist on several levels.
        /// </summary>
        private Hashtable NameToGuid;
        private Hashtable GuidToId;
        private Hashtable IdToGuid;

        /// <summary>
        /// LevelToApplication, FieldToLevel and FieldToApplication hold one int per key.
        /// ApplicationToLevel, LevelToField and ApplicationToField hold a List&lt;int&gt; per key,
        /// which is why those three need list conversion when saved and loaded.
        /// </summary>
        private Hashtable LevelToApplication;
        private Hashtable ApplicationToLevel;
        private Hashtable FieldToLevel;
        private Hashtable LevelToField;
        private Hashtable FieldToApplication;
        private Hashtable ApplicationToField;

        /// <summary>
        /// Holds the whole saved state: session values, saved credentials, the GuidStoreLoaded flag
        /// and the InstanceGuidStore mirror of the hashtables. The hashtables are the working copy;
        /// this object only catches up with them in LoadJsonFromHashTables.
        /// </summary>
        private JObject PersistentConfigVars;

        /// <summary>
        /// Defaults are set before anything is loaded, so a missing, unreadable or unparsable save
        /// file leaves a complete, empty configuration in place. new Uri throws when InstanceUrl is
        /// not an absolute URI, before any file is touched.
        /// </summary>
        public ArcherAPI( string InstanceUrl, string InstanceName, string SaveFileLocation, string SaveFilePassphrase = null, bool SSLValidation = true, int httpTimeout = HTTP_TIMEOUT_MILLISECONDS_DEFAULT)
        {
            //initialize member variables
            ArcherBaseUrl = string.Empty;
            PersistentFilePath = string.Empty;
            PersistentFileName = string.Empty;
            this.InstanceName = string.Empty;
            HttpUserAgent = "C# ARCHER API Client V1.0";
            PersistentFilePassphrase = string.Empty;

            GuidToName = new Hashtable();
            NameToGuid = new Hashtable(StringComparer.OrdinalIgnoreCase);
            GuidToId = new Hashtable();
            IdToGuid = new Hashtable();

            LevelToApplication = new Hashtable();
            ApplicationToLevel = new Hashtable();
            FieldToLevel = new Hashtable();
            LevelToField = new Hashtable();
            FieldToApplication = new Hashtable();
            ApplicationToField = new Hashtable();

            // This default shape is what SaveState writes when no file exists yet.
            // Authenticated_UserId starts at -1 and GuidStoreLoaded at false, so the first
            // successful Authenticate runs a full sync.
            var configJson = new JObject();
            configJson.Add("Saved_Username", "");
            configJson.Add("Saved_Password", "");
            configJson.Add("Authenticated_Username", "");
            configJson.Add("Authenticated_Instance", "");
            configJson.Add("Authenticated_SessionToken", "");
            configJson.Add("Authenticated_UserId", -1);
            configJson.Add("Authenticated_UserConfig", new JObject());
            configJson.Add("GuidStoreLoaded", false);
            configJson.Add("InstanceGuidStore",  new JObject(
                new JProperty("GuidToId", new JObject()),
                new JProperty("IdToGuid", new JObject()),
                new JProperty("GuidToName", new JObject()),
                new JProperty("NameToGuid", new JObject()),
                new JProperty("LevelToApplication", new JObject()),
                new JProperty("ApplicationToLevel", new JObject()),
                new JProperty("FieldToLevel", new JObject()),
                new JProperty("LevelToField", new JObject()),
                new JProperty("FieldToApplication", new JObject()),
                new JProperty("ApplicationToField", new JObject())
            ));

            PersistentConfigVars = configJson;

            EVRERENLogger.Trace("Starting ArcherAPI._ctor().");

            //set member variables
            this.ArcherBaseUrl = InstanceUrl;
            this.InstanceName = InstanceName;
            this.PersistentFilePath = SaveFileLocation;
            // A null passphrase becomes empty, which every passphrase check treats as no
            // encryption.
            this.PersistentFilePassphrase = SaveFilePassphrase ?? string.Empty;
            this.SSLValidation = SSLValidation;
            this.HttpTimeout = httpTimeout;

            // Only the host part of the URL goes into the file name; scheme, port and path are
            // left out.
            var instanceHost = new Uri(InstanceUrl).Host;

            // With save location 'saves', host 'h1' and instance name 'Prod', the file is
            // 'saves/h1_Prod.save'.
            PersistentFileName = this.PersistentFilePath + "/" + instanceHost + "_" + InstanceName + ".save";

            EVRERENLogger.Trace("Attempting to load persistent data from file.");
            // Must run before the helpers are built. When an encrypted file cannot be read, this
            // call also writes a new one through SaveState.
            LoadPersistentDataFromFile();

            EVRERENLogger.Trace("Constructing an instance of the ArcherRestHelper.");
            restHelper = new ArcherRestHelper(this);

            EVRERENLogger.Trace("Constructing an instance of the ArcherSoapHelper.");
            soapHelper = new ArcherSoapHelper(this);

            EVRERENLogger.Trace("Finishing ArcherAPI._ctor().");
        }

        /// <summary>
        /// Copies the InstanceGuidStore sections into the hashtables. The single-valued maps are
        /// filled by indexer, which overwrites a key already present; the three list maps are
        /// filled with Add, which throws on a key already present. It is called only from
        /// LoadPersistentDataFromFile, on the empty tables the constructor creates. Every store
        /// section must exist and its values must cast to string, int or int array as expected, or
        /// the cast throws.
        /// </summary>
        private void LoadHashTablesFromJson()
        {

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["GuidToName"])
            {
                GuidToName[prop.Name] = (string)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["NameToGuid"])
            {
                NameToGuid[prop.Name] = (string)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["GuidToId"])
            {
                // Ids come back from JSON as integers and are cast to int to match what
                // AddGUIDandIdMapping stores, since the lookups later cast the values back to int.
                GuidToId[prop.Name] = (int)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["IdToGuid"])
            {
                IdToGuid[prop.Name] = (string)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["LevelToApplication"])
            {
                LevelToApplication[prop.Name] = (int)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["FieldToLevel"])
            {
                FieldToLevel[prop.Name] = (int)prop.Value;
            }

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["FieldToApplication"])
            {
                FieldToApplication[prop.Name] = (int)prop.Value;
            }

            //ApplicationToLevel's lists need to be converted too

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["ApplicationToLevel"])
            {
                // JSON arrays are rebuilt as List<int> because the Add...Mapping methods and the
                // list lookups cast these values to List<int>.
                List<int> levelIdCollection = new List<int>();
                JArray listFromJson = (JArray)prop.Value;
                foreach (JValue item in listFromJson)
                {
                    levelIdCollection.Add((int)item);
                }
                ApplicationToLevel.Add(prop.Name, levelIdCollection);
            }

            //LevelToField's lists need to be converted too

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["LevelToField"])
            {
                var listItems = new List<int>();
                var listFromJson = (JArray)prop.Value;
                foreach (JValue item in listFromJson)
                {
                    listItems.Add((int)item);
                }
                LevelToField.Add(prop.Name, listItems);
            }

            //ApplicationToField's lists need to be converted too

            foreach (JProperty prop in PersistentConfigVars["InstanceGuidStore"]["ApplicationToField"])
            {
                var listItems = new List<int>();
                var listFromJson = (JArray)prop.Value;
                foreach (JValue item in listFromJson)
                {
                    listItems.Add((int)item);
                }
                ApplicationToField.Add(prop.Name, listItems);
            }

        }

        /// <summary>
        /// Rebuilds every InstanceGuidStore section from the hashtables and replaces the old
        /// sections, so anything in the JSON store that is no longer in a table is dropped. Each
        /// value is cast back to the type it was stored as: string for GUIDs and names, int for
        /// ids, List&lt;int&gt; for the list maps. A value of any other type throws
        /// InvalidCastException.
        /// </summary>
        private void LoadJsonFromHashTables(){
            var GuidToIdJson = new JObject();
            var IdToGuidJson = new JObject();
            var GuidToNameJson = new JObject();
            var NameToGuidJson = new JObject();
            var LevelToApplicationJson = new JObject();
            var ApplicationToLevelJson = new JObject();
            var FieldToLevelJson = new JObject();
            var LevelToFieldJson = new JObject();
            var FieldToApplicationJson = new JObject();
            var ApplicationToFieldJson = new JObject();
                   
            foreach (DictionaryEntry entry in IdToGuid)
            {
                IdToGuidJson.Add((string)entry.Key, (string)entry.Value);
            }

            foreach (DictionaryEntry entry in GuidToId)
            {
                GuidToIdJson.Add((string)entry.Key, (int)entry.Value);
            }

            foreach (DictionaryEntry entry in NameToGuid)
            {
                NameToGuidJson.Add((string)entry.Key, (string)entry.Value);
            }

            foreach (DictionaryEntry entry in GuidToName)
            {
                GuidToNameJson.Add((string)entry.Key, (string)entry.Value);
            }

            foreach (DictionaryEntry entry in LevelToApplication)
            {
                LevelToApplicationJson.Add((string)entry.Key, (int)entry.Value);
            }

            foreach (DictionaryEntry entry in FieldToLevel)
            {
                FieldToLevelJson.Add((string)entry.Key, (int)entry.Value);
            }

            foreach (DictionaryEntry entry in FieldToApplication)
            {
               FieldToApplicationJson.Add((string)entry.Key, (int)entry.Value);
            }

            //ApplicationToLevel's lists need to be converted too

            foreach (DictionaryEntry entry in ApplicationToLevel)
            {
                // Each list is copied item by item into a new JArray. For example, a list [3, 9]
                // under key '12' becomes "12": [3, 9].
                var listItems = (List<int>) entry.Value;
                var itemsToJson = new JArray();
                foreach (int item in listItems)
                {
                    itemsToJson.Add(item);
                }
                ApplicationToLevelJson.Add((string)entry.Key, itemsToJson);
            }

            //LevelToField's lists need to be converted too

            foreach (DictionaryEntry entry in LevelToField)
            {
                List<int> listItems = (List<int>)entry.Value;
                var itemsToJson = new JArray();
                foreach (int item in listItems)
                {
                    itemsToJson.Add(item);
                }
                LevelToFieldJson.Add((string)entry.Key, itemsToJson);
            }

            //ApplicationToField's lists need to be converted too

            foreach (DictionaryEntry entry in ApplicationToField)
            {
                List<int> listItems = (List<int>)entry.Value;
                var itemsToJson = new JArray();
                foreach (int item in listItems)
                {
                    itemsToJson.Add(item);
                }
                ApplicationToFieldJson.Add((string)entry.Key, itemsToJson);
            }

            // Assigning the new objects replaces each previous section whole instead of merging
            // into it.
            PersistentConfigVars["InstanceGuidStore"]["GuidToId"] = GuidToIdJson;
            PersistentConfigVars["InstanceGuidStore"]["IdToGuid"] = IdToGuidJson;
            PersistentConfigVars["InstanceGuidStore"]["GuidToName"] =GuidToNameJson;
            PersistentConfigVars["InstanceGuidStore"]["NameToGuid"] = NameToGuidJson;
            PersistentConfigVars["InstanceGuidStore"]["LevelToApplication"] = LevelToApplicationJson;
            PersistentConfigVars["InstanceGuidStore"]["ApplicationToLevel"] = ApplicationToLevelJson;
            PersistentConfigVars["InstanceGuidStore"]["FieldToLevel"] = FieldToLevelJson;
            PersistentConfigVars["InstanceGuidStore"]["LevelToField"] = LevelToFieldJson;
            PersistentConfigVars["InstanceGuidStore"]["FieldToApplication"] = FieldToApplicationJson;
            PersistentConfigVars["InstanceGuidStore"]["ApplicationToField"] = ApplicationToFieldJson;

        }
        /// <summary>
        /// Syncs the JSON store from the hashtables, then writes the whole configuration to
        /// PersistentFileName, including the session token and any saved credentials. With a
        /// passphrase the JSON text is AES-encrypted and written as bytes; without one it is
        /// written as indented JSON text. Failures are logged and not thrown, so callers cannot
        /// tell whether the file was written.
        /// </summary>
        public void SaveState()
        {

            LoadJsonFromHashTables();

            if (PersistentFilePassphrase != string.Empty)
            {
                //encrypt the data and save to file

                byte[] encryptedJson = null;

                try
                {
                    // If encryption throws, encryptedJson stays null. The WriteAllBytes call below
                    // then throws ArgumentNullException, which the second catch logs, so no file
                    // is written in that case.
                    encryptedJson = AES128EncryptFromString(PersistentConfigVars.ToString(), PersistentFilePassphrase);
                }
                catch (Exception ex)
                {
                    EVRERENLogger.Error("Failed to Encrypt Persistent File Data: " + ex.Message);

                }
                try
                {
                    System.IO.File.WriteAllBytes(PersistentFileName, encryptedJson);
                }
                catch (Exception ex)
                {
                    EVRERENLogger.Error("Failed to save Archer API Persisten Data: " + ex.Message);
                }
                // Returns here so the plain-text write below runs only when no passphrase is set.
                return;
            }
            //save the plaintext data to file

            try
            {
                System.IO.File.WriteAllText(PersistentFileName, PersistentConfigVars.ToString());
            }
            catch (Exception ex)
            {
                EVRERENLogger.Error("Failed to Save Archer API Persistent Data: " + ex.Message);
            }
            return;
        }

        /// <summary>
        /// Reads the save file into PersistentConfigVars and fills the hashtables from it, but only
        /// when reading and parsing both succeed. Any failure keeps the defaults from the
        /// constructor and returns early with the tables still empty.
        /// </summary>
        private void LoadPersistentDataFromFile()
        {
            if (PersistentFilePassphrase != string.Empty)
            {
                //decrypt the file data and load into a class member

                byte[] encryptedJson = null;

                try
                {
                    encryptedJson = System.IO.File.ReadAllBytes(PersistentFileName);
                }
                catch (Exception) {
                    EVRERENLogger.Info("Could not Read Existing Persistent File '" + PersistentFileName + "', a new one will be created");
                    // In the encrypted branch a read failure writes a fresh file from the defaults
                    // at once. The plain-text branch below only logs, leaving the file to the next
                    // SaveState.
                    this.SaveState();
                    return;
                }

                string plainText = null;

                try
                {
                    plainText = AES128DecryptToString(encryptedJson, PersistentFilePassphrase);
                }
                catch (Exception ex)
                {
                    EVRERENLogger.Error("Failed to Decrypt Persistent File '" + PersistentFileName + "', Error: " + ex.Message);
                    return;
                }
                try
                {
                    // Parsing replaces the default object whole, so a saved file that lacks a key,
                    // for example GuidStoreLoaded, leaves that key missing rather than defaulted.
                    PersistentConfigVars = JObject.Parse(plainText);
                } catch(Exception ex)
                {
                    EVRERENLogger.Error("Failed to parse persistent file: " + ex.Message);
                    return;
                }
            }
            else
            {
                //read plain text from file and load into the class member as a json object
                string fileData = null;

                try
                {
                    fileData = System.IO.File.ReadAllText(PersistentFileName);
                }
                catch (Exception)
                {
                    EVRERENLogger.Error("Failed to Read Existing Persistent File '" + PersistentFileName + "', a new one will be created");
                    return;
                }

                try
                {
                    PersistentConfigVars = JObject.Parse(fileData);
                }
                catch (Exception ex)
                {
                    EVRERENLogger.Error("Failed to parse persistent file: " + ex.Message);
                    return;
                }

            }

            // Reached only after a successful read and parse in either branch.
            LoadHashTablesFromJson();
        }
        /// <summary>
        /// Text is encoded as UTF-8 before encryption and decoded as UTF-8 after decryption, so
        /// both sides use the same encoding.
        /// </summary>
        private byte[] AES128EncryptFromString(string input, string PassPhrase)
        {
            return AES128PassPhraseEncrypt(Encoding.UTF8.GetBytes(input), PassPhrase);
        }

        private string AES128DecryptToString(byte[] input, string PassPhrase)
        {
            return Encoding.UTF8.GetString(AES128PassPhraseDecrypt(input, PassPhrase));
        }

        /// <summary>
        /// Derives key and IV from the passphrase with PBKDF2 (Rfc2898DeriveBytes). The first
        /// GetBytes(16) call gives the 128-bit key, and the second continues the same output stream
        /// for the IV, so the decrypt method must call them in the same order. The salt and
        /// iteration count must also stay identical in both methods, or existing save files can no
        /// longer be read.
        /// </summary>
        private byte[] AES128PassPhraseEncrypt(byte[] input, string PassPhrase)
        {
            byte[] salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(PassPhrase, salt, 983);

            return AES128Encrypt(input, keyGenerator.GetBytes(16), keyGenerator.GetBytes(16));
        }

        /// <summary>
        /// Mirrors AES128PassPhraseEncrypt exactly. Any change to the salt, the iteration count or
        /// the order of the two GetBytes calls has to be made in both methods.
        /// </summary>
        private byte[] AES128PassPhraseDecrypt(byte[] input, string PassPhrase)
        {
            byte[] salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(PassPhrase, salt, 983);

            return AES128Decrypt(input, keyGenerator.GetBytes(16), keyGenerator.GetBytes(16));
        }

        /// <summary>
        /// Encrypts with AES-128 in the AesManaged default CBC mode with zero padding. The input is
        /// filled with zero bytes up to a multiple of 16, so a 20-byte input yields 32 bytes and a
        /// 32-byte input stays 32. Disposing the CryptoStream flushes the final block into the
        /// MemoryStream, which is why ToArray is read only after the inner using block ends.
        /// </summary>
        private byte[] AES128Encrypt(byte[] input, byte[] key, byte[] iv)
        {
            byte[] encryptedBytes = null;

            using (System.Security.Cryptography.Aes aesCSP = new AesManaged())
            {

                aesCSP.Padding = System.Security.Cryptography.PaddingMode.Zeros;
                aesCSP.KeySize = 128;
                aesCSP.BlockSize = 128;
                aesCSP.Key = key;
                aesCSP.IV = iv;

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream writeStream = new System.Security.Cryptography.CryptoStream(ms, aesCSP.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        writeStream.Write(input, 0, input.Length);
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Decrypts by writing the ciphertext through a decryptor into a MemoryStream. With zero
        /// padding nothing is stripped, so zero bytes added during encryption stay at the end of
        /// the result: a 20-byte plaintext comes back as 32 bytes whose last 12 are zero.
        /// </summary>
        private byte[] AES128Decrypt(byte[] input, byte[] key, byte[] iv)
        {
            byte[] decryptedBytes = null;

            using (System.Security.Cryptography.Aes aesCSP = new AesManaged())
            {

                aesCSP.Padding = System.Security.Cryptography.PaddingMode.Zeros;
                aesCSP.KeySize = 128;
                aesCSP.BlockSize = 128;
                aesCSP.Key = key;
                aesCSP.IV = iv;

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream decryptStream = new System.Security.Cryptography.CryptoStream(ms, aesCSP.CreateDecryptor(), CryptoStreamMode.Write))
                    {

                        decryptStream.Write(input, 0, input.Length);
                    }
                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }

        /*
        *SDK METADATA METHODS 
        */

        private void GuidSync()
        {
            // Rebuilds the caches from the server in three passes that must keep this order:
            // applications, then levels, which record each level's application, then fields, whose
            // application is found through the level-to-application map the level pass just
            // filled. The Add...Mapping methods never overwrite an existing key, so a sync adds
            // entries but leaves existing ones as they are. Errors on single levels or items are
            // logged and skipped; errors from the two list calls below are not caught here.
            EVRERENLogger.Info("Syncing Guids and Ids....");

            var levels = restHelper.GetAllLevels();

            var apps = restHelper.GetAllApplications();

            // Fields are gathered level by level, one REST call per level that has an Id. A level
            // whose call fails is logged and its fields are left out.
            var fields = new List<JObject>();

            foreach (JObject level in levels)
            {
                if (level["Id"] != null)
                {
                    try
                    {
                        foreach (JObject field in restHelper.GetAllLevelFields((int)level["Id"]))
                        {
                            fields.Add(field);
                        }
                    }
                    catch(Exception ex)
                    {
                        EVRERENLogger.Warn("Error Getting Level Fields for Level ID '" + level["Id"] + "', Error: " + ex.Message);
                    }
                }
               
            }

            foreach (JObject app in apps)
            {
                // Entries whose Guid or Id is missing or holds JSON null are skipped.
                if (app["Guid"] != null && app["Guid"].Type != JTokenType.Null
                  && app["Id"] != null && app["Id"].Type != JTokenType.Null)
                {
                    try
                    {
                        AddGUIDandIdMapping((string)app["Guid"], (int)app["Id"]);
                        AddGUIDandNameMapping((string)app["Guid"], (string)app["Name"]);
                    }
                    catch(Exception ex)
                    {
                        EVRERENLogger.Warn("Error Adding GUID/ID Mapping for Application '" + (string)app["Guid"] + "', Error: " + ex.Message);
                    }
                }
            }

            // Levels are mapped after applications. When an id is already in IdToGuid from the
            // application pass, the application's GUID stays there.
            foreach (JObject level in levels)
            {
                if (level["Id"] != null && level["Id"].Type != JTokenType.Null)
                {
                    try
                    {
                        if (level["Guid"] != null && level["Guid"].Type != JTokenType.Null)
                        {
                            AddGUIDandIdMapping((string)level["Guid"], (int)level["Id"]);
                            AddGUIDandNameMapping((string)level["Guid"], (string)level["Name"]);
                        }

                        // ModuleId is the level's application id. It is what later lets an
                        // application resolve to its levels and a field to its application.
                        if (level["ModuleId"] != null && level["ModuleId"].Type != JTokenType.Null)
                        {
                            AddApplicationIdandLevelIdMapping((int)level["ModuleId"], (int)level["Id"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        EVRERENLogger.Warn("Error Adding GUID/ID Mapping for Level '" + (string)level["Guid"] + "', Error: " + ex.Message);
                    }
                }
            }

            foreach (JObject field in fields)
            {
                if (field["Id"] != null && field["Id"].Type != JTokenType.Null)
                {
                    try
                    {
                        if (field["Guid"] != null && field["Guid"].Type != JTokenType.Null)
                        {
                            AddGUIDandIdMapping((string)field["Guid"], (int)field["Id"]);
                            // Field names are keyed with their level id: field 'Status' on level
                            // 12 is stored as '12_Status', so equal names on different levels stay
                            // apart.
                            AddGUIDandNameMapping((string)field["Guid"], (string)field["Name"], (int)field["LevelId"]);
                        }                      
                    }
                    catch (Exception ex)
                    {
                        EVRERENLogger.Warn("Error Adding GUID/ID Mapping for Field '" + (string)field["Guid"] + "', Error: " + ex.Message);
                    }
                    // The field-to-level and field-to-application mappings are attempted even when
                    // the GUID mapping above failed. Each has its own try, so one failure does not
                    // block the other.
                    if (field["LevelId"] != null && field["LevelId"].Type != JTokenType.Null)
                    {
                        try
                        {
                            AddFieldIdandLevelIdMapping((int)field["Id"], (int)field["LevelId"]);
                        }
                        catch (Exception ex)
                        {
                            EVRERENLogger.Warn("Error Adding FieldID/LevelID Mapping for Field '" + (int)field["Id"] + "', Error: " + ex.Message);
                        }
                        try
                        {
                            // ApplicationIdByLevelId returns -1 for a level the level pass did not
                            // map, and the appId > 0 test then skips the field-to-application
                            // entry.
                            var appId = ApplicationIdByLevelId((int)field["LevelId"]);
                            if (appId > 0)
                            {
                                AddFieldIdandApplicationIdMapping((int)field["Id"], appId);
                            }
                        }
                        catch (Exception ex)
                        {
                            EVRERENLogger.Warn("Error Adding FieldID/ApplicationID Mapping for Field '" + (int)field["Id"] + "', Error: " + ex.Message);
                        }
                    }
                }
            }
            //record the fact that we did a full metadata sync
            PersistentConfigVars["GuidStoreLoaded"] = true;
            this.SaveState();

            EVRERENLogger.Info("Guid Sync Complete");
        }


        /// <summary>
        /// Keeps the first mapping seen in each direction: a GUID that already has a name, or a
        /// name that already points to a GUID, is left unchanged. The GUID is lower-cased as a key
        /// but stored as given in NameToGuid. A levelId of 0 means no prefix, which is how
        /// applications and levels are stored.
        /// </summary>
        private void AddGUIDandNameMapping(string guid, string name, int levelId = 0 )
        {
            if (levelId != 0) name = levelId + "_" + name;
            if (!GuidToName.ContainsKey(guid.ToLower()))
                GuidToName[guid.ToLower()] = name;

            if (!NameToGuid.ContainsKey(name))
                NameToGuid[name] = guid;
        }

        /// <summary>
        /// Stores the lower-cased GUID in both directions and keeps the first mapping on either
        /// side. For example, a second GUID arriving for id 5 leaves IdToGuid['5'] unchanged but
        /// still gets its own GuidToId entry.
        /// </summary>
        private void AddGUIDandIdMapping(string guid, int Id)
        {

            if (!GuidToId.ContainsKey(guid.ToLower()))
                GuidToId[guid.ToLower()] = Id;

            if (!IdToGuid.ContainsKey(Id.ToString()))
                IdToGuid[Id.ToString()] = guid.ToLower();

        }

        /// <summary>
        /// The forward map keeps the first application seen for each field. The reverse list gains
        /// the field only once, so two calls with (7, 3) leave ApplicationToField['3'] as [7]. The
        /// list already in the table is changed in place.
        /// </summary>
        private void AddFieldIdandApplicationIdMapping(int FieldId, int AppId)
        {
            if (!FieldToApplication.ContainsKey(FieldId.ToString()))
            {
                FieldToApplication[FieldId.ToString()] = AppId;
            }
            if (ApplicationToField.ContainsKey(AppId.ToString()))
            {
                List<int> FieldIds = (List<int>)ApplicationToField[AppId.ToString()];
                if (!FieldIds.Contains(FieldId))
                {
                    FieldIds.Add(FieldId);
                }
            }
            else
            {
                ApplicationToField[AppId.ToString()] = new List<int> { FieldId };
            }
        }

        /// <summary>
        /// Same rules as the application mapping: first level wins per field, and the level's field
        /// list gets each field once, changed in place.
        /// </summary>
        private void AddFieldIdandLevelIdMapping(int FieldId, int LevelId)
        {
            
            if (!FieldToLevel.ContainsKey(FieldId.ToString()))
            {
                FieldToLevel[FieldId.ToString()] = LevelId;
            }

            if (LevelToField.ContainsKey(LevelId.ToString()))
            {
                var fieldIds = (List<int>)LevelToField[LevelId.ToString()];
                if (!fieldIds.Contains(FieldId))
                {
                    fieldIds.Add(FieldId);
                }
            }
            else
            {
                LevelToField[LevelId.ToString()] = new List<int> { FieldId };
            }

            
        }

        /// <summary>
        /// First application wins per level, and each application's level list gets each level
        /// once. GetLevelIdsByApplicationId relies on this list to pick a level when only an
        /// application is known.
        /// </summary>
        private void AddApplicationIdandLevelIdMapping(int AppId, int LevelId)
        {
           
            if (!LevelToApplication.ContainsKey(LevelId.ToString()))
            {
                LevelToApplication[LevelId.ToString()] = AppId;
            }

            if (ApplicationToLevel.ContainsKey(AppId.ToString()))
            {
                var LevelIds = (List<int>)ApplicationToLevel[AppId.ToString()];
                if (!LevelIds.Contains(LevelId))
                {
                    LevelIds.Add(LevelId);
                }
            }
            else
            {
                ApplicationToLevel[AppId.ToString()] = new List<int> { LevelId };
            }
        }

        /// <summary>
        /// These three return the stored list itself, not a copy, so a caller that changes it
        /// changes the cache. A missing key gives null, which the public wrappers treat as a miss.
        /// </summary>
        private List<int> FieldIdsFromApplicationId(int AppId)
        {
            return ((List<int>)ApplicationToField[AppId.ToString()]);
        }
        private List<int> FieldIdsFromLevelId(int Levelid)
        {
            return ((List<int>)LevelToField[Levelid.ToString()]);
        }
        private List<int> LevelIdsByApplicationId (int AppId)
        {
            return ((List<int>)ApplicationToLevel[AppId.ToString()]);
        }

        /// <summary>
        /// Returns null for an id not in the cache. Ids are looked up as decimal strings, matching
        /// how they were stored.
        /// </summary>
        private string GuidById(int Id)
        {
            return ((string)IdToGuid[Id.ToString()]);
        }
        /// <summary>
        /// An absent key returns -1, the value the Get... wrappers treat as a miss.
        /// </summary>
        private int ApplicationIdFromFieldId(int FieldId)
        {
            var result = FieldToApplication[FieldId.ToString()];
            if (result != null) return ((int)result);
            return -1;
        }
        private int LevelIdFromFieldId(int FieldId)
        {
            var result = FieldToLevel[FieldId.ToString()];
            if (result != null) return((int)result);
            return -1;
        }
        private int ApplicationIdByLevelId(int LevelId)
        {
            var result = LevelToApplication[LevelId.ToString()];
            if (result != null) return ((int)result);
            return -1;
        }
        /// <summary>
        /// Builds the same 'levelId_name' key that GuidSync stores. NameToGuid ignores case anyway,
        /// so lower-casing the name does not change which entry matches: ('Status', 12) looks up
        /// '12_status' and finds '12_Status'.
        /// </summary>
        private string GuidByNameAndLevelId(string name, int levelId)
        {
            var result = NameToGuid[levelId + "_" + name.ToLower()];
            if (result != null) return ((string)result);
            return null;
        }
        /// <summary>
        /// Returns the text after the first underscore of the stored name, so '12_Status' gives
        /// 'Status'. When there is no underscore, IndexOf returns -1 and Substring(0) returns the
        /// whole name. An unknown GUID gives null.
        /// </summary>
        private string NameByGuid(string guid)
        {
            string valueWithoutLevelId = null;
            var result = GuidToName[guid.ToLower()];
            if (result != null)
            {
                valueWithoutLevelId = (string)result;
                int idx = valueWithoutLevelId.IndexOf('_');
                valueWithoutLevelId = valueWithoutLevelId.Substring(idx + 1);
            }
            
            return valueWithoutLevelId;
        }
        /// <summary>
        /// GUID case is ignored because the keys were lower-cased on insert.
        /// </summary>
        private int IdByGuid(string guid)        
        {
            var result = GuidToId[guid.ToLower()];
            if (result != null) return ((int)result);
            return -1;
        }

        /// <summary>
        /// Enriches each record in place; the list itself is not changed.
        /// </summary>
        public void EnrichContentRecords(List<ArcherRecord> records)
        {
            foreach (ArcherRecord rec in records)
                RecordGuidAndIdEnrichment(rec);
        }

        /// <summary>
        /// Fills missing values in place, where -1 marks a missing id and an empty string a missing
        /// GUID. GUIDs are turned into ids first. A level id is then taken from the application
        /// only when the application has exactly one level, then the application from the level,
        /// and finally missing GUIDs from ids. Each lookup may run GuidSync on a miss.
        /// GetLevelGuidById and GetApplicationGuidById read the same id table, so either one
        /// resolves an application id.
        /// </summary>
        public void RecordGuidAndIdEnrichment(ArcherRecord record)
        {
            //ensure we have both level guid and Id

            if (record.LevelId == -1 && record.LevelGuid != "") record.LevelId = this.GetLevelIdByGuid(record.LevelGuid);

            //ensure we have both application guid and id 

            if (record.ApplicationId == -1 && record.ApplicationGuid != "") record.ApplicationId = this.GetApplicationIdByGuid(record.ApplicationGuid);

            //In the event we don't have a level guid/Id, but we do have an appication guid/Id

            if (record.LevelId == -1 && record.ApplicationId > 0)
            {
                // An application with several levels is ambiguous, so LevelId stays -1: levels [4]
                // sets 4, while levels [4, 9] sets nothing.
                var LevelIds = this.GetLevelIdsByApplicationId(record.ApplicationId);
                if (LevelIds != null && LevelIds.Count == 1) record.LevelId = LevelIds[0];
            }

            //In the event we don't have an application guid/Id, but we do have a level guid/Id

            if (record.ApplicationId == -1 && record.LevelId > 0) record.ApplicationId = this.GetApplicationIdByLevelId(record.LevelId);

            //In the event we don't have a level guid, but we have a level Id
            if (record.LevelGuid == "" && record.LevelId > 0) record.LevelGuid = this.GetLevelGuidById(record.LevelId);

            //In the event we don't have an application guid, but we have an application Id
            if (record.ApplicationGuid == "" && record.ApplicationId > 0) record.ApplicationGuid = this.GetLevelGuidById(record.ApplicationId);

            // Related records are enriched recursively, before this record's fields.
            foreach (ArcherRecord childRecord in record.ReportRelatedRecords)
            {
                RecordGuidAndIdEnrichment(childRecord);
            }

            // Each field is enriched in place together with its selected items.
            foreach (ArcherField field in record.Fields)
            {
                FieldGuidAndIdEnrichment(field);
            }
        }

        /// <summary>
        /// Fills a field's id from its GUID, then its GUID from its id. The field type is passed
        /// down so selected items can be cast to the right subtype.
        /// </summary>
        public void FieldGuidAndIdEnrichment(ArcherField field)
        {
            if (field.Id == -1 && field.Guid != "") field.Id = GetFieldIdByGuid(field.Guid);
            if (field.Guid == "" && field.Id > 0) field.Guid = GetFieldGuidById(field.Id);

            foreach (ArcherSelectedObject item in field.SelectedItems)
            {
                SelectedItemGuidAndIdEnrichment(item, field.Type);
            }
        }

        /// <summary>
        /// Values-list items are resolved through the cache with a SOAP fallback instead of
        /// GuidSync. Cross-reference, related-record and subform items are cast to their subtype,
        /// so an item of another runtime type throws InvalidCastException; they then get the same
        /// level and application steps as a record, followed by enrichment of the record they
        /// carry. Items of any other field type are left unchanged.
        /// </summary>
        public void SelectedItemGuidAndIdEnrichment(ArcherSelectedObject aso, ArcherFieldType type)
        {
            if (type == ArcherFieldType.ValuesList)
            {
                if (aso.Guid == "" && aso.Id > 0)
                {
                    aso.Guid = GetValuesListValueGuidById(aso.Id);
                }

                if (aso.Id == -1 && aso.Guid != "")
                {
                    aso.Id = GetValuesListValueIdByGuid(aso.Guid);
                }
            }
            else if (type == ArcherFieldType.CrossReference)
            {
                // The subtype carries its own level and application ids and GUIDs, which get the
                // same steps as a record below.
                ArcherCrossReferenceRecord cr = (ArcherCrossReferenceRecord)aso;

                //ensure we have both level guid and Id
                if (cr.LevelId == -1 && cr.LevelGuid != "") cr.LevelId = this.GetLevelIdByGuid(cr.LevelGuid);

                //ensure we have both application guid and id 
                if (cr.ApplicationId == -1 && cr.ApplicationGuid != "") cr.ApplicationId = this.GetApplicationIdByGuid(cr.ApplicationGuid);

                //In the event we don't have a level guid/Id, but we do have an appication guid/Id
                if (cr.LevelId == -1 && cr.ApplicationId > 0)
                {
                    // Same single-level rule as for records: only an application with exactly one
                    // level sets LevelId.
                    var LevelIds = this.GetLevelIdsByApplicationId(cr.ApplicationId);
                    if (LevelIds != null && LevelIds.Count == 1) cr.LevelId = LevelIds[0];
                }

                //In the event we don't have an application guid/Id, but we do have a level guid/Id
                if (cr.ApplicationId == -1 && cr.LevelId > 0) cr.ApplicationId = this.GetApplicationIdByLevelId(cr.LevelId);

                //In the event we don't have a level guid, but we have a level Id
                if (cr.LevelGuid == "" && cr.LevelId > 0) cr.LevelGuid = this.GetLevelGuidById(cr.LevelId);

                //In the event we don't have an application guid, but we have an application Id
                if (cr.ApplicationGuid == "" && cr.ApplicationId > 0) cr.ApplicationGuid = this.GetLevelGuidById(cr.ApplicationId);

                // The nested record is enriched recursively, which can reach further fields and
                // selected items.
                if (cr.Record != null)
                {
                    RecordGuidAndIdEnrichment(cr.Record);
                }
            }
            else if (type == ArcherFieldType.RelatedRecord)
            {
                ArcherRelatedRecord rr = (ArcherRelatedRecord)aso;

                //ensure we have both level guid and Id
                if (rr.LevelId == -1 && rr.LevelGuid != "") rr.LevelId = this.GetLevelIdByGuid(rr.LevelGuid);

                //ensure we have both application guid and id 
                if (rr.ApplicationId == -1 && rr.ApplicationGuid != "") rr.ApplicationId = this.GetApplicationIdByGuid(rr.ApplicationGuid);

                //In the event we don't have a level guid/Id, but we do have an appication guid/Id
                if (rr.LevelId == -1 && rr.ApplicationId > 0)
                {
                    // Same single-level rule as for records: only an application with exactly one
                    // level sets LevelId.
                    var LevelIds = this.GetLevelIdsByApplicationId(rr.ApplicationId);
                    if (LevelIds != null && LevelIds.Count == 1) rr.LevelId = LevelIds[0];
                }

                //In the event we don't have an application guid/Id, but we do have a level guid/Id
                if (rr.ApplicationId == -1 && rr.LevelId > 0) rr.ApplicationId = this.GetApplicationIdByLevelId(rr.LevelId);

                //In the event we don't have a level guid, but we have a level Id
                if (rr.LevelGuid == "" && rr.LevelId > 0) rr.LevelGuid = this.GetLevelGuidById(rr.LevelId);

                //In the event we don't have an application guid, but we have an application Id
                if (rr.ApplicationGuid == "" && rr.ApplicationId > 0) rr.ApplicationGuid = this.GetLevelGuidById(rr.ApplicationId);

                // The related record is enriched recursively in the same way.
                if (rr.Record != null)
                {
                    RecordGuidAndIdEnrichment(rr.Record);
                }
            }
            else if (type == ArcherFieldType.SubForm)
            {
                ArcherSubFormRecord sr = (ArcherSubFormRecord)aso;

                //ensure we have both level guid and Id
                if (sr.LevelId == -1 && sr.LevelGuid != "") sr.LevelId = this.GetLevelIdByGuid(sr.LevelGuid);

                //ensure we have both application guid and id 
                if (sr.ApplicationId == -1 && sr.ApplicationGuid != "") sr.ApplicationId = this.GetApplicationIdByGuid(sr.ApplicationGuid);

                //In the event we don't have a level guid/Id, but we do have an appication guid/Id
                if (sr.LevelId == -1 && sr.ApplicationId > 0)
                {
                    // Same single-level rule as for records: only an application with exactly one
                    // level sets LevelId.
                    var LevelIds = this.GetLevelIdsByApplicationId(sr.ApplicationId);
                    if (LevelIds != null && LevelIds.Count == 1) sr.LevelId = LevelIds[0];
                }

                //In the event we don't have an application guid/Id, but we do have a level guid/Id
                if (sr.ApplicationId == -1 && sr.LevelId > 0) sr.ApplicationId = this.GetApplicationIdByLevelId(sr.LevelId);

                //In the event we don't have a level guid, but we have a level Id
                if (sr.LevelGuid == "" && sr.LevelId > 0) sr.LevelGuid = this.GetLevelGuidById(sr.LevelId);

                //In the event we don't have an application guid, but we have an application Id
                if (sr.ApplicationGuid == "" && sr.ApplicationId > 0) sr.ApplicationGuid = this.GetLevelGuidById(sr.ApplicationId);

                // The subform record is enriched recursively in the same way.
                if (sr.Record != null)
                {
                    RecordGuidAndIdEnrichment(sr.Record);
                }
            }
        }

        /// <summary>
        /// Passed straight to the REST helper; no enrichment is done for files.
        /// </summary>
        public void CreateFiles(List<ArcherFile> files)
        {
            restHelper.CreateFiles(files);
        }

        /// <summary>
        /// Records are enriched first, so the REST helper receives both ids and GUIDs.
        /// subFormFieldId defaults to -1 and is passed through unchanged.
        /// </summary>
        public void CreateUpdateContentRecords(List<ArcherRecord> records, int subFormFieldId = -1)
        {
            this.EnrichContentRecords(records);
            restHelper.CreateUpdateArcherRecords(records, subFormFieldId);
        }

        /// <summary>
        /// Passed straight to the REST helper, which returns its response objects.
        /// </summary>
        public List<JObject> BulkDeleteContent(IList<int> contentIds)
        {
           return (restHelper.BulkDeleteContent(contentIds));
        }

        /// <summary>
        /// Splits ContentIds into batches of BatchSize, fetches each batch's records, exports them
        /// as documents and writes each file under SavePath; the result maps content id to file
        /// name. A batch closes when it reaches BatchSize or at the last id, so BatchSize 2 with
        /// ids [5, 6, 7] gives [5, 6] and [7]. A BatchSize of 0 or less makes every id its own
        /// batch. Records that failed to load are only logged, but a batch that mixes levels or
        /// applications throws and stops all later batches.
        /// </summary>
        public Dictionary <int,string> SaveContentRecordsAsDocuments(List<int> ContentIds, string SavePath, string FileNamePrefix, string FileNameFieldGuid, string Type, int LayoutId, int TemplateId, int BatchSize)
        {
            string extension = "";

            // 'excel' in any case maps to the 'xls' extension. Other types use their lower-cased
            // name, so 'Pdf' gives 'pdf'.
            if (Type.ToLower() == "excel")
            {
                extension = "xls";
            }
            else
            {
                extension = Type.ToLower();
            }
            Dictionary<int, string> createdFiles = new Dictionary<int, string>();
            List<int> batchContentIds = new List<int>();
            int processedCount = 0;

            foreach (int contentId in ContentIds)
            {

                batchContentIds.Add(contentId);
                processedCount++;

                // processedCount reaching ContentIds.Count flushes the last, possibly short,
                // batch.
                if (batchContentIds.Count >= BatchSize || processedCount == ContentIds.Count)
                {

                    List<ArcherRecord> records = null;

                    try
                    {
                        records = this.GetContentRecords(batchContentIds);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Failed to lookup content records: " + ex.Message);
                    }

                    foreach (ArcherRecord record in records)
                    {
                        if (record.APIFailure)
                        {
                            EVRERENLogger.Error("Error while getting content records on ContentId '" + record.ContentId + "', Error: " + record.APIErrorMessage);
                        }
                    }

                    // The first record sets the expected level and application, and every later
                    // record must match them, because one export call covers one level of one
                    // application.
                    int LevelId = -1;
                    int ModuleId = -1;

                    foreach (var record in records)
                    {
                        if (LevelId == -1) { LevelId = record.LevelId; }
                        if (ModuleId == -1) { ModuleId = record.ApplicationId; }

                        if (LevelId != record.LevelId) { throw new Exception("All Records must be in the same Level"); }
                        if (ModuleId != record.ApplicationId) { throw new Exception("All Records must be in the same Application"); }

                    }

                    Dictionary<int, ArcherFile> contentFiles = null;

                    try
                    {
                        // Calls the overload that takes module and level directly, so the records
                        // are not fetched again.
                        contentFiles = this.ExportContentIdsAsDocuments(batchContentIds, ModuleId, LevelId, Type, LayoutId, TemplateId);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Failed to get documents for content records: " + ex.Message);
                    }

                    // The returned map is keyed by file id. TrackingValue holds the content id,
                    // which names the file and keys the result.
                    foreach (int cId in contentFiles.Keys)
                    {

                        ArcherFile contentFile = contentFiles[cId];

                        string fileName = "";

                        // The name is built as [prefix_]contentId[_fieldValue].extension: prefix
                        // 'rpt', content 123 and field value 'Q1 Report: Final' give
                        // 'rpt_123_Q1-Report-Final.pdf'.
                        if (FileNamePrefix != null && FileNamePrefix != "")
                        {
                            fileName = fileName + FileNamePrefix + "_";
                        }

                        fileName = fileName + contentFile.TrackingValue;

                        if (FileNameFieldGuid != null && FileNameFieldGuid != "")
                        {
                            foreach (ArcherRecord rec in records)
                            {
                                // Finds the batch record for this file by content id so the naming
                                // field can be read from it.
                                if (rec.ContentId == Convert.ToInt32(contentFile.TrackingValue))
                                {
                                    ArcherField fileField = rec.GetFieldByGuid(FileNameFieldGuid);


                                    if (fileField != null && fileField.Value != null && fileField.Value != "")
                                    {
                                        // First drops every character that is not a word
                                        // character, whitespace or hyphen, then collapses each run
                                        // of hyphens and whitespace into one hyphen: 'Q1 Report:
                                        // Final' becomes 'Q1 Report Final' and then
                                        // 'Q1-Report-Final'.
                                        string normalizedName = System.Text.RegularExpressions.Regex.Replace(fileField.Value, @"[^\w\s-]", "");
                                        normalizedName = System.Text.RegularExpressions.Regex.Replace(normalizedName, @"[-\s]+", "-");
                                        fileName = fileName + "_" + normalizedName;
                                    }
                                    break;
                                }
                            }
                        }

                        fileName = fileName + "." + extension;

                        contentFile.Name = fileName;

                        contentFile.ToFile(SavePath);

                        // A content id already written in an earlier batch is overwritten here,
                        // not duplicated.
                        createdFiles[Convert.ToInt32(contentFile.TrackingValue)] = fileName;
                    }
                    // A new list starts the next batch instead of reusing the previous one.
                    batchContentIds = new List<int>();

                }
            }     
            return createdFiles;
        }

        /// <summary>
        /// Takes up to Limit records from the report, keeps those with a positive content id, and
        /// exports them through the overload that reads level and application from the records
        /// themselves.
        /// </summary>
        public Dictionary<int, ArcherFile> ExportReportRecordsAsDocuments(string ReportIdorGuid, string Type, int LayoutId, int TemplateId, int Limit)
        {


            List<ArcherRecord> records = this.GetAllReportRecords(ReportIdorGuid, Limit);


            List<int> contentIds = new List<int>();

            foreach (var record in records)
            {
                if (record.ContentId > 0) { contentIds.Add(record.ContentId); }
            }

            return this.ExportContentIdsAsDocuments(contentIds, Type, LayoutId, TemplateId);

        }

        /// <summary>
        /// Fetches the records to learn their level and application, then delegates. Unlike
        /// SaveContentRecordsAsDocuments, any record that failed to load makes this throw. An empty
        /// ContentIds leaves LevelId and ModuleId at -1 for the delegate call.
        /// </summary>
        public Dictionary<int, ArcherFile> ExportContentIdsAsDocuments(List<int> ContentIds, string Type, int LayoutId, int TemplateId)
        {

            List<ArcherRecord> records = null;

            try
            {
                records = this.GetContentRecords(ContentIds);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to lookup content records: " + ex.Message);
            }

            foreach (ArcherRecord record in records)
            {

                if (record.APIFailure)
                {
                    throw new Exception("Error while getting content records on ContentId '" + record.ContentId + "', Error: " + record.APIErrorMessage);
                }
            }

            int LevelId = -1;
            int ModuleId = -1;

            foreach (var record in records)
            {
                if (LevelId == -1) { LevelId = record.LevelId; }
                if (ModuleId == -1) { ModuleId = record.ApplicationId; }

                if (LevelId != record.LevelId) { throw new Exception("All Records must be in the same Level"); }
                if (ModuleId != record.ApplicationId) { throw new Exception("All Records must be in the same Application"); }
            }

            return this.ExportContentIdsAsDocuments(ContentIds, ModuleId, LevelId, Type, LayoutId, TemplateId);
        }

        /// <summary>
        /// Checks Type case-insensitively against the six supported names and passes on the
        /// canonical casing, so 'pdf' becomes 'Pdf'; any other value throws. A negative LayoutId is
        /// replaced by the first layout the REST helper lists for the level, and an empty list
        /// makes that lookup throw. Returns files keyed by file id, with each found file's
        /// TrackingValue set to its content id. Content ids whose file did not download are logged
        /// and missing from the result.
        /// </summary>
        public Dictionary<int, ArcherFile> ExportContentIdsAsDocuments(List<int> ContentIds, int ModuleId, int LevelId, string Type, int LayoutId, int TemplateId)
        {
            string[] types = { "Pdf", "Rtf", "Excel", "Csv", "Html", "Xml" };

            string foundType = null;

            foreach (var tt in types)
            {
                if (tt.ToLower() == Type.ToLower()) foundType = tt;
            }

            if (foundType == null) throw new Exception("Invalid Type Specified: " + Type);

            if (LayoutId < 0)
            {
                try
                {
                    //attempt to find the first layout associated to this level;
                    LayoutId = Convert.ToInt32(this.restHelper.GetLayoutsByLevelId(LevelId)[0].GetValue("Id"));
                }catch(Exception ex)
                {
                    throw new Exception("Failed to lookup the default layout: " + ex.Message);
                }            
            }

            // HttpTimeout is passed so the export request uses the configured timeout.
            Dictionary <int,int> cidToFileIdMap = restHelper.ExportContentIdsAsDocuments(ContentIds, foundType, LayoutId, TemplateId, LevelId, ModuleId, this.HttpTimeout);

            List<int> fileIds = new List<int>();

            foreach (var key in cidToFileIdMap.Keys)
            {
                fileIds.Add(cidToFileIdMap[key]);
            }

            // GetFiles drops entries with a non-positive id, so a file id from the export can be
            // missing from this map.
            Dictionary<int, ArcherFile> tempFilesByIdMap = GetFiles(fileIds);

            foreach (var key in cidToFileIdMap.Keys)
            {
                int fileId = cidToFileIdMap[key];

                ArcherFile file = null;
                tempFilesByIdMap.TryGetValue(fileId, out file);

                if (file != null)
                {
                    file.TrackingValue = key.ToString();
                }
                else
                {
                    EVRERENLogger.Error("Failed to download document for ContentId '" + key + "', Unknown Error.");
                }
                
            }

            return tempFilesByIdMap;
        }

        /// <summary>
        /// Delegated to the SOAP helper, which returns the bytes of the merged document.
        /// </summary>
        public byte[] PerformMailMerge(int contentId, int templateId)
        {
           return soapHelper.PerformMailMerge(contentId, templateId);
        }

        /// <summary>
        /// Keeps order and duplicates, including content ids of 0 or -1.
        /// </summary>
        public List<int> GetContentIdsFromRecords(List<ArcherRecord> records) {
            List<int> idList = new List<int>();
            foreach (ArcherRecord rec in records)
            {
                idList.Add(rec.ContentId);
            }
            return idList;
        }

        /// <summary>
        /// Passed straight to the REST helper; the export overload above uses the same call to pick
        /// a default layout.
        /// </summary>
        public List<JObject> GetLayoutsByLevelId(int LevelId)
        {
             return restHelper.GetLayoutsByLevelId(LevelId);
        }

        /// <summary>
        /// Reads the cache and, on a miss, runs GuidSync and retries with the counter raised by
        /// one, so one call runs at most two syncs: miss at 0, sync, miss at 1, sync, miss at 2,
        /// return null. Callers leave currentRetries at 0. The list-returning wrappers treat null
        /// as a miss and the int-returning ones treat -1 as a miss.
        /// </summary>
        public List<int> GetLevelIdsByApplicationId(int appId, int currentRetries = 0)
        {
            List<int> ids = this.LevelIdsByApplicationId(appId);

            if (ids == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                ids = this.GetLevelIdsByApplicationId(appId, currentRetries += 1);
            }

            return ids;
        }

        /// <summary>
        /// Same retry pattern; returns -1 when the level still has no application after two syncs.
        /// </summary>
        public int GetApplicationIdByLevelId(int levelId, int currentRetries = 0)
        {
            int Id = this.ApplicationIdByLevelId(levelId);

            if (Id == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                Id = this.GetApplicationIdByLevelId(levelId, currentRetries += 1);
            }

            return Id;
        }

        /// <summary>
        /// Same retry pattern; -1 means the field has no cached level.
        /// </summary>
        public int GetLevelIdFromFieldId(int fieldId, int currentRetries = 0)
        {
            int Id = this.LevelIdFromFieldId(fieldId);

            if (Id == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                Id = this.GetLevelIdFromFieldId(fieldId, currentRetries += 1);
            }

            return Id;
        }

        /// <summary>
        /// Same retry pattern; returns the cached list itself, or null after two unsuccessful
        /// syncs.
        /// </summary>
        public List<int> GetFieldIdsFromLevelId(int levelId, int currentRetries = 0)
        {
            List<int> Ids = this.FieldIdsFromLevelId(levelId);

            if (Ids == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                Ids = this.GetFieldIdsFromLevelId(levelId, currentRetries += 1);
            }

            return Ids;
        }

        /// <summary>
        /// Same retry pattern; the list only covers fields whose level had a known application
        /// during a sync.
        /// </summary>
        public List<int> GetFieldIdsFromApplicationId(int appId, int currentRetries = 0)
        {
            List<int> Ids = this.FieldIdsFromApplicationId(appId);

            if (Ids == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                Ids = this.GetFieldIdsFromApplicationId(appId, currentRetries += 1);
            }

            return Ids;
        }

        /// <summary>
        /// Same retry pattern; -1 means no application could be found for the field.
        /// </summary>
        public int GetApplicationIdFromFieldId(int fieldId, int currentRetries = 0)
        {
            int Id = this.ApplicationIdFromFieldId(fieldId);

            if (Id == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                Id = this.GetApplicationIdFromFieldId(fieldId, currentRetries += 1);
            }

            return Id;
        }

        /// <summary>
        /// Levels, applications and fields all share GuidToId, so this returns whatever id the GUID
        /// maps to, whichever kind of item it is.
        /// </summary>
        public int GetLevelIdByGuid(string guid, int currentRetries = 0)
        {
            int levelId = this.IdByGuid(guid);

            if (levelId == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                levelId = this.GetLevelIdByGuid(guid, currentRetries += 1);
            }

            return levelId;
        }

        /// <summary>
        /// Reads the shared IdToGuid table, so an application or field id also returns its GUID
        /// here.
        /// </summary>
        public string GetLevelGuidById(int id, int currentRetries = 0)
        {
            string levelGuid = this.GuidById(id);

            if (levelGuid == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                levelGuid = this.GetLevelGuidById(id, currentRetries += 1);
            }

            return levelGuid;
        }

        /// <summary>
        /// Passed straight to the REST helper; the optional OData filter is forwarded unchanged.
        /// </summary>
        public List<JObject> GetAllApplications(string oDataFilter = null)
        {
            return restHelper.GetAllApplications(oDataFilter);
        }

        /// <summary>
        /// Same shared lookup as GetLevelIdByGuid, with the same two-sync limit.
        /// </summary>
        public int GetApplicationIdByGuid(string guid, int currentRetries = 0)
        {
            int appId = this.IdByGuid(guid);

            if (appId == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                appId = this.GetApplicationIdByGuid(guid, currentRetries += 1);
            }

            return appId;
        }

        /// <summary>
        /// Same shared id table as GetLevelGuidById; null after two syncs means the id is unknown.
        /// </summary>
        public string GetApplicationGuidById(int id, int currentRetries = 0)
        {
            string appGuid = this.GuidById(id);

            if (appGuid == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                appGuid = this.GetApplicationGuidById(id, currentRetries += 1);
            }

            return appGuid;
        }

        /// <summary>
        /// Same shared lookup; -1 after two syncs means the GUID is unknown.
        /// </summary>
        public int GetFieldIdByGuid(string guid, int currentRetries = 0)
        {
            int fieldId = this.IdByGuid(guid);

            if (fieldId == -1 && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                fieldId = this.GetFieldIdByGuid(guid, currentRetries += 1);
            }

            return fieldId;
        }

        /// <summary>
        /// Same shared id table; null after two syncs means the id is unknown.
        /// </summary>
        public string GetFieldGuidById(int id, int currentRetries = 0)
        {
            string fieldGuid = this.GuidById(id);

            if (fieldGuid == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                fieldGuid = this.GetFieldGuidById(id, currentRetries += 1);
            }

            return fieldGuid;
        }

        /// <summary>
        /// The name is matched together with its level prefix, so the same field name resolves
        /// separately on each level; the match ignores case.
        /// </summary>
        public string GetFieldGuidByFieldNameAndLevelId(string fieldName, int levelId, int currentRetries = 0)
        {
            string fieldGuid = this.GuidByNameAndLevelId(fieldName, levelId);

            if (fieldGuid == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                fieldGuid = this.GetFieldGuidByFieldNameAndLevelId(fieldName, levelId, currentRetries += 1);
            }

            return fieldGuid;
        }

        /// <summary>
        /// Returns the name without its level prefix, or null after two syncs.
        /// </summary>
        public string GetFieldNameByFieldGuid(string fieldGuid, int currentRetries = 0)
        {
            string fieldName = this.NameByGuid(fieldGuid);

            if (fieldName == null && currentRetries < MAX_GUID_SYNC_RETRIES)
            {
                this.GuidSync();
                fieldName = this.GetFieldNameByFieldGuid(fieldGuid, currentRetries += 1);
            }

            return fieldName;
        }

        /// <summary>
        /// Checks the cache, then asks the SOAP helper. A positive result is cached and saved, and
        /// the answer is read back from the cache, so a failed lookup returns -1. Unlike the other
        /// Get...ByGuid methods this never runs GuidSync, since the sync fetches only applications,
        /// levels and fields.
        /// </summary>
        public int GetValuesListValueIdByGuid(string guid)
        {

            int valuesListItemId = this.IdByGuid(guid);

            if (valuesListItemId != -1) return valuesListItemId;

            //fall through, is not cached, retrive from server

            int vlvId = this.soapHelper.GetValuesListValueIdByGuid(guid);

            if (vlvId > 0)
            {
                this.AddGUIDandIdMapping(guid, vlvId);

                this.SaveState();
            }

            return this.IdByGuid(guid);
        }

        /// <summary>
        /// Same cache-then-SOAP path. The answer is read back through GuidById, so the returned
        /// GUID is the lower-cased cached form.
        /// </summary>
        public string GetValuesListValueGuidById(int id)
        {
            
            string valuesListItemGuid = this.GuidById(id);

            if (valuesListItemGuid != null) return valuesListItemGuid;

            //fall through, is not cached, retrive from server

            string vlvGuid = this.soapHelper.GetValuesListValueGuidById(id);

            if (vlvGuid != null && vlvGuid != "")
            {
                this.AddGUIDandIdMapping(vlvGuid, id);

                this.SaveState();
            }

            return this.GuidById(id);
        }

        /// <summary>
        /// Parsing is delegated to the SOAP helper.
        /// </summary>
        public XElement StringToXML(string XML)
        {
            return this.soapHelper.String_To_XElement(XML);
        }

        public List<ArcherReportGroup> GetAllReportGroups(string ReportGuidOrId, int maxRecords)
        {
            return this.soapHelper.GetAllReportGroups(ReportGuidOrId, maxRecords);
        }

        /// <summary>
        /// Records from reports, searches and content lookups are enriched before they are
        /// returned, which can run GuidSync.
        /// </summary>
        public List<ArcherRecord> GetAllReportRecords(string ReportGuidOrId, int maxRecords)
        {
            List<ArcherRecord> rRecords = this.soapHelper.GetAllReportRecords(ReportGuidOrId, maxRecords);
            
            this.EnrichContentRecords(rRecords);

            return rRecords;
        }

        public List<ArcherRecord> GetAllSearchReportRecords(XElement XML, int MaxRecords)
        {
            List<ArcherRecord> rRecords = this.soapHelper.GetAllSearchReportRecords(XML, MaxRecords);

            this.EnrichContentRecords(rRecords);

            return rRecords;
        }

        /// <summary>
        /// Converts the application and field GUIDs to ids first and throws on the first one that
        /// still cannot be resolved after up to two syncs.
        /// </summary>
        public List<ArcherRecord> ApplicationKeywordSearch(string ApplicationGuid, List<String> IncludeFieldGuids, string KeywordString, int MaxRecords)
        {

           int ApplicationId = this.GetApplicationIdByGuid(ApplicationGuid);

            if (ApplicationId == -1) throw new Exception("Invalid Application Guid: " + ApplicationGuid);

            List<int> FieldIds = new List<int>();

            foreach (var fieldGuid in IncludeFieldGuids)
            {
                var fId = this.GetFieldIdByGuid(fieldGuid);

                if (fId == -1) throw new Exception("Invalid Field Guid: " + fieldGuid);

                FieldIds.Add(fId);
            }

            List<ArcherRecord> records = this.soapHelper.ApplicationKeywordSearch(ApplicationId, FieldIds, KeywordString, MaxRecords);

            this.EnrichContentRecords(records);

            return records;
        }
        
        public XElement GetSearchOptionsByGuid(string ReportGuid)
        {
            return this.soapHelper.GetSearchOptionsByGuid(ReportGuid);
        }

        public XElement GetSearchOptionsById(int ReportId)
        {
            return this.soapHelper.GetSearchOptionsById(ReportId);
        }

        /// <summary>
        /// The search XML is sent to the SOAP helper as its string form.
        /// </summary>
        public XElement ExecuteSearch(XElement XML, int PageID)
        {
            EVRERENLogger.Trace("Inside ExecuteSearch().");
           return this.soapHelper.ExecuteSearch(XML.ToString(), PageID);
        }

        public XElement ExecuteSearchAll(XElement XML, int MaxRecords)
        {
            return this.soapHelper.ExecuteSearchAll(XML, MaxRecords);
        }

        /// <summary>
        /// Only files with a positive id are kept, and two files with the same id make
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<int, ArcherFile> GetFiles(List <int> Ids)
        {
            Dictionary<int, ArcherFile> files = new Dictionary<int, ArcherFile>();

            foreach (ArcherFile file in this.restHelper.GetFiles(Ids))
            {
                if (file.Id > 0)
                {
                    files.Add(file.Id, file);
                }
            }
            return files;
        }

        /// <summary>
        /// Content records are enriched before they are returned, which can run GuidSync.
        /// </summary>
        public List<ArcherRecord> GetContentRecords(List <int> ContentIds)
        {
            List<ArcherRecord> records = this.restHelper.GetContentRecords(ContentIds);

            this.EnrichContentRecords(records);

            return records;
        }

        public List<JObject> GetFieldsByLevel(int levelId)
        {
            return this.restHelper.GetAllLevelFields(levelId);
        }

        /// <summary>
        /// Builds the REST path from resource and dispatches on its exact, case-sensitive value:
        /// 'datafeed/historymessage' becomes '/datafeed/historymessage' with id passed separately,
        /// and 'UserContact' with id 7 becomes '/system/UserContact/7'. Any other resource returns
        /// null.
        /// </summary>
        public List<ArcherMetadataBase> GetMetadataList(string resource, int id)
        {
            string query = "";
            List<ArcherMetadataBase> response = null;
            switch(resource)
            {
                case "datafeed/historymessage":
                    query = "/" + resource;
                    response = restHelper.GetDataFeedMessages(query, id).Cast<ArcherMetadataBase>().ToList();
                    break;

                case "UserContact":
                    query = "/system/" + resource + "/" + id;                    
                    response = restHelper.GetUserContacts(query, null).Cast<ArcherMetadataBase>().ToList();
                    break;

                default:
                    break;
            }
            return response;
        }

        /// <summary>
        /// Only 'user' is handled, as '/system/user' with the id passed separately; other resources
        /// return null.
        /// </summary>
        public ArcherMetadataBase GetMetadata(string resource, int id)
        {

            ArcherMetadataBase metadata = null;

            switch (resource)
            {
                case "user":
                    resource = "/system/" + resource;
                    metadata = restHelper.GetUser(resource, id);
                    break;
                    
                default:
                    break;
            }

            return metadata;
        }

        /// <summary>
        /// Handles 'user' under '/system/' and both datafeed history resources under '/'; the
        /// optional body is forwarded as is. Unknown resources return null without a request.
        /// </summary>
        public List<ArcherMetadataBase> GetMetadata(string resource, string requestBody = null)
        {
            string query = "";
            List<ArcherMetadataBase> response = null;

            switch (resource)
            {
                case "user":
                    resource = "/system/" + resource;
                    response = restHelper.GetUsers(resource, requestBody).Cast<ArcherMetadataBase>().ToList();
                    break;
                case "datafeed/history":
                    query = "/" + resource;
                    response = restHelper.GetDataFeedHistory(query, requestBody).Cast<ArcherMetadataBase>().ToList();
                    break;
                case "datafeed/history/recent":
                    query = "/" + resource;
                    response = restHelper.GetDataFeedHistory(query, requestBody).Cast<ArcherMetadataBase>().ToList();
                    break;
                default:
                    break;
            }
            return response;
        }

        /// <summary>
        /// Only 'user' is handled, as '/system/user'; other resources return null without a
        /// request.
        /// </summary>
        public List<JObject> UpdateMetadata(string resource, int id, string requestBody)
        {
            
            List<JObject> users = null;
            
            switch (resource)
            {
                case "user":
                    resource = "/system/" + resource;
                    users = restHelper.PutUser(resource, id, requestBody);
                    break;

                default:
                    break;
            }

            return users;
        }

        public List<ArcherUserRecord> GetUsersByGroup(int groupId, string oDataFilter = null)
        {
            return restHelper.GetUsersByGroup(groupId, oDataFilter);
        }

        /*
         *  SESSION METHODS
         */

        public void SaveCredentials(string Username, string Password)
        {
            // Credentials are stored only when a passphrase is set, so they go into the encrypted
            // file, and they are saved right away. Without a passphrase this throws and nothing is
            // stored.
            if (PersistentFilePassphrase != string.Empty)
            {
                PersistentConfigVars["Saved_Username"] = Username;
                PersistentConfigVars["Saved_Password"] = Password;
                this.SaveState();
                return;
            }
            throw new Exception("You can only store credentials when save file encrpytion is used. (Passphrase)");
        }

        public bool Logout(string sessionToken)
        {
            // The result of the REST call is not inspected; true is returned once it completes.
            restHelper.Logout(sessionToken);
            return true;
        }

        /// <summary>
        /// Uses the saved credentials. It requires a passphrase and throws when either saved value
        /// is empty, so a save file where no credentials were saved still holds the empty defaults
        /// and ends here with an exception.
        /// </summary>
        public string Authenticate()
        {
            EVRERENLogger.Trace("Starting Authenticate()");

            if (PersistentFilePassphrase != string.Empty)
            {

                var username = (string)PersistentConfigVars["Saved_Username"];
                var password = (string)PersistentConfigVars["Saved_Password"];

                if (username == "" || password == "")
                {
                    throw new Exception("No credentials have been saved, or one-or-more credentials are blank.");
                }

                EVRERENLogger.Trace("Finishing Authenticate()");

                return (this.Authenticate(username, password));
            }

            EVRERENLogger.Trace("Finishing Authenticate() with an exception");

            throw new Exception("You can only used stored credentials when save file encrpytion is used. (Passphrase)");
        }

        /// <summary>
        /// A null or empty token throws. The first successful login while GuidStoreLoaded is false
        /// also runs a full GuidSync with all its metadata calls. The token is returned but not
        /// stored; SetSessionToken does that.
        /// </summary>
        public string Authenticate(string Username, string Password, bool isMultiTenant = false)
        {
            EVRERENLogger.Trace("Starting Authenticate(string, string, bool).");
            EVRERENLogger.Trace("Calling restHelper.Authenticate(string, string, string, bool).");

            var sessionToken = restHelper.Authenticate(this.InstanceName, Username, Password, isMultiTenant);

            if (string.IsNullOrEmpty(sessionToken))
            {
                EVRERENLogger.Trace("The resulting session token was null or empty.");

                throw new Exception("Authentication Failed.");
            }

            if ((bool)PersistentConfigVars["GuidStoreLoaded"] == false)
            {
                EVRERENLogger.Trace("The guid store is not yet loaded, so calling GuidSync().");
                GuidSync();
            }

            EVRERENLogger.Trace("Finishing Authenticate(string, string, bool).");

            return sessionToken;

        }
        /// <summary>
        /// The setters only change the in-memory object; the values reach the file at the next
        /// SaveState.
        /// </summary>
        public void SetAuthenticatedUserId(int id)
        {
            this.PersistentConfigVars["Authenticated_UserId"] = id;
        }
        public void SetSessionToken(string token)
        {
            this.PersistentConfigVars["Authenticated_SessionToken"] = token;
        }
        public void SetAuthenticatedUserConfig(JObject Config)
        {
            this.PersistentConfigVars["Authenticated_UserConfig"] = Config;
        }
        public void SetInstance(string instance)
        {
            this.PersistentConfigVars["Authenticated_Instance"] = instance;
        }
        public void SetUserName(string username)
        {
            this.PersistentConfigVars["Authenticated_Username"] = username;
        }
        /// <summary>
        /// Returns the default -1 until an id is set or loaded from the save file.
        /// </summary>
        public int GetAuthenticatedUserId()
        {
            return (int)this.PersistentConfigVars["Authenticated_UserId"];
        }
        public string GetSessionToken()
        {
            return (string)this.PersistentConfigVars["Authenticated_SessionToken"];
        }
        public bool ActivateUser(int userId)
        {
            return restHelper.ActivateUser(userId);
        }
        public bool DeactivateUser(int userId)
        {
            return restHelper.DeactivateUser(userId);
        }
        public bool DeleteUser(int userId)
        {
            return restHelper.DeleteUser(userId);
        }

        /// <summary>
        /// Returns the Id of the created user, or -1 if something went wrong
        /// </summary>
        /// <param name="createJson"></param>
        /// <returns></returns>
        public int CreateUser(string createJson)
        {
            // Stays -1 unless the helper returns exactly one user, whose Id is then used.
            int newUserId = -1;

            List<JObject> newUsers = restHelper.PostUser(createJson);

            if(newUsers != null && newUsers.Count == 1)
            {
                newUserId = (int)(newUsers[0]["Id"]);
            }

            return newUserId;
        }

        public bool ResetPasswordForUser(int userId, string newPassword)
        {
            // Builds compact single-line JSON with UserId and NewPassword properties for the REST
            // helper.
            var json = new JObject(new JProperty("UserId", userId), new JProperty("NewPassword", newPassword)).ToString(Newtonsoft.Json.Formatting.None);

            return restHelper.ResetPasswordForUser(json);
        }

        /// <summary>
        /// Passed straight to the REST helper; includeReferenceFeeds defaults to false.
        /// </summary>
        public int ExecuteDataFeed(string feedGuid, bool includeReferenceFeeds=false)
        {
            return restHelper.ExecuteDataFeed(feedGuid, includeReferenceFeeds);
        }
    }
}
