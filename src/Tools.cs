/*
 * Provides shared helpers for local storage, text parsing, encryption, audio conversion and SIP
 * message handling. The static constructor runs Init once, which builds the per-service data
 * folder, empties its audio subfolder and loads or creates the password kept in the guid file. The
 * preference methods then read and write one encrypted JSON file in that folder, using that
 * password through Encrypt and Decrypt. The remaining helpers are independent: bracket and tag
 * extraction, cosine similarity, PCM resampling and MP3 writing, and parsing of SIP headers and
 * proxy addresses.
 */
using NAudio.Wave;
using System;
using System.IO;
using System.Security.Cryptography;
using OpenAI;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using NAudio.Lame;
using NAudio.Wave.SampleProviders;
using System.Net.Mail;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using SimpleJSON;
using NAudio.MediaFoundation;

public static class Tools
{
    public static string CompanyName = "Brightline Systems";
    public static string AppName = "AI-Phone";
    /// <summary>
    /// Starts as the local application data root; Init replaces it with the company, app and
    /// optional service subfolder, and every prefs and guid path is built from the replaced value.
    /// </summary>
    public static string applicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string applicationInstallPath = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Set by Init to the audio subfolder of the data path; Init deletes that folder's files at
    /// each start.
    /// </summary>
    public static string audioFolder = "";
    /// <summary>
    /// Replaced by Init with the password loaded from or written to the guid file; the one-argument
    /// Encrypt and Decrypt overloads, and so all prefs access, use whatever value it holds.
    /// </summary>
    private static string encryptionPassword = "123";
    /// <summary>
    /// AES block size in bytes, used as the IV length that EncryptString prepends and
    /// DecryptToString strips.
    /// </summary>
    private const int AesBlockByteSize = 16;
    /// <summary>
    /// Shared generator that supplies a fresh IV for each EncryptString call.
    /// </summary>
    private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
    /// <summary>
    /// Filled by GetUserKey with the key it returns, so other code can read the last resolved
    /// value.
    /// </summary>
    public static string UserKey = "";

    /// <summary>
    /// Static field initializers run before this body, so Init sees the base paths; Init runs once,
    /// on the first use of any Tools member.
    /// </summary>
    static Tools()
    {
        Init();
    }

    public static void Init()
    {
        // An empty ServiceName leaves the data path at the company/app level; otherwise the name
        // becomes one more subfolder.
        string serviceName = GetConfigValue("ServiceName");
        if(!string.IsNullOrWhiteSpace(serviceName))
        {
            // Each character the file system rejects becomes an underscore, so a name such as
            // "a/b" gives the folder "a_b".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                serviceName = serviceName.Replace(c, '_');
            }
        }   
        
        string customDataFolder = Path.Combine(applicationDataPath, CompanyName);
        if (!Directory.Exists(customDataFolder))
        {
            Directory.CreateDirectory(customDataFolder);
        }
        applicationDataPath = customDataFolder;
        
        
        customDataFolder = Path.Combine(applicationDataPath, AppName);
        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            customDataFolder = Path.Combine(applicationDataPath, AppName, serviceName);
            Logging.Log("Data path is: " + customDataFolder, LogType.System);
        }
        if (!Directory.Exists(customDataFolder))
        {
            Directory.CreateDirectory(customDataFolder);
        }
        applicationDataPath = customDataFolder;
        
        

        audioFolder = Path.Combine(applicationDataPath, "audio");
        if (!Directory.Exists(audioFolder))
        {
            Directory.CreateDirectory(audioFolder);
        }
        // Files left in the audio folder from the previous run are removed at startup; subfolders
        // are left alone.
        var audioFiles = Directory.GetFiles(audioFolder);
        foreach (var file in audioFiles)
        {
            File.Delete(file);
        }

        try
        {
            // The password must be in place before any prefs call, which is why AddStatisticCount
            // comes after this block.
            string guidFile = Path.Combine(applicationDataPath, "guid");
            if (!File.Exists(guidFile))
            {
                // First run: a random GUID makes the password unique to this install, and it is
                // stored encrypted under a fixed literal password so later runs can recover it.
                encryptionPassword = CompanyName + AppName + Guid.NewGuid().ToString();
                byte[] encryptedGuid = EncryptString(encryptionPassword, "AI-Phone");
                File.WriteAllBytes(guidFile, encryptedGuid);
            }
            else
            {
                byte[] encryptedContent = File.ReadAllBytes(guidFile);
                // If the file cannot be read or decrypted, the catch logs the error and
                // encryptionPassword keeps its earlier value.
                encryptionPassword = DecryptToString(encryptedContent, "AI-Phone");
            }
            if (!OperatingSystem.IsWindows())
            {
                // On non-Windows systems the file is limited to owner read and write.
                File.SetUnixFileMode(guidFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }



        // Counts application starts in prefs; this is the first prefs access and it runs after the
        // password has been loaded.
        AddStatisticCount("AppStartCount");
    }

    public static void AddStatisticCount(string id)
    {
        // A missing or unparsable entry counts as 0, so the first start stores "1".
        int count = GetPrefsNumber(id, 0) + 1;
        SavePrefsNumber(id, count);
    }

    /// <summary>
    /// Each save decrypts the whole prefs file, changes one key and encrypts it all again; without
    /// a file, it starts from an empty object.
    /// </summary>
    public static void SavePrefs(string id, string value)
    {
        try
        {
            // Starting from an empty object means a missing prefs file produces a new file holding
            // only this key.
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            json[id] = value;

            Encrypt(json.ToString(), infoFilePath);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    public static void SavePrefsNumber(string id, int value)
    {
        try
        {
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            // Numbers are stored as strings; GetPrefsNumber parses them back with TryParse.
            json[id] = value.ToString();

            Encrypt(json.ToString(), infoFilePath);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    public static void SavePrefsNumber(string id, float value)
    {
        try
        {
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            // Uses float.ToString with the current culture, and GetPrefsNumber(float) parses with
            // the current culture as well.
            json[id] = value.ToString();

            Encrypt(json.ToString(), infoFilePath);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Reads and decrypts the whole prefs file on every call; any failure is logged and
    /// defaultValue is returned.
    /// </summary>
    public static string GetPrefs(string id, string defaultValue = "")
    {
        try
        {
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            // A key that is found returns its stored string; otherwise the method falls through to
            // defaultValue.
            if (json[id] != null)
                return json[id];
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        return defaultValue;
    }

    public static int GetPrefsNumber(string id, int defaultValue = 0)
    {
        try
        {
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            if (json[id] != null)
            {
                int val = 0;
                // A stored value that is not an integer, such as "1.5", fails TryParse and yields
                // defaultValue.
                bool res = int.TryParse(json[id].Value, out val);
                if (res == true)
                {
                    return val;
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        return defaultValue;
    }

    public static float GetPrefsNumber(string id, float defaultValue = 0.0f)
    {
        try
        {
            JSONNode json = JSONNode.Parse("{}");

            string infoFilePath = Path.Combine(applicationDataPath, "prefs");
            if (File.Exists(infoFilePath))
            {
                json = JSONNode.Parse(Decrypt(infoFilePath));
            }

            if (json[id] != null)
            {
                float val = 0.0f;
                bool res = float.TryParse(json[id].Value, out val);
                if (res == true)
                {
                    return val;
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        return defaultValue;
    }

    /// <summary>
    /// Returns the text between the first "[" and the next "]" with every space removed, for
    /// example "call [0 12 34]" gives "01234".
    /// </summary>
    public static bool GetForwardNumber(string text, ref string number)
    {
        try
        {
            if (text.IndexOf("[") >= 0 && text.IndexOf("]") >= 0)
            {
                int startIndex = text.IndexOf("[") + 1;
                // Searching from just after "[" means a "]" before the "[" is not picked up; if
                // none follows, Substring throws and the catch returns false.
                int endIndex = text.IndexOf("]", startIndex);
                string forwardNumber = text.Substring(startIndex, endIndex - startIndex);
                forwardNumber = forwardNumber.Replace(" ", "");
                number = forwardNumber;
                return true;
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        return false;
    }

    /// <summary>
    /// Same bracket extraction as GetForwardNumber, without removing spaces; email is set even when
    /// the result lacks "@" and false is returned.
    /// </summary>
    public static bool GetEmail(string text, ref string email)
    {
        try
        {
            if (text.IndexOf("[") >= 0 && text.IndexOf("]") >= 0)
            {
                int startIndex = text.IndexOf("[") + 1;
                int endIndex = text.IndexOf("]", startIndex);
                string foundEmail = text.Substring(startIndex, endIndex - startIndex);
                email = foundEmail;
                return foundEmail.Contains("@");
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }

        return false;
    }

    /// <summary>
    /// Takes the text between the first "{" and the next "}"; message is overwritten even when the
    /// content is blank and false is returned.
    /// </summary>
    public static bool GetMessage(string text, ref string message)
    {
        try
        {
            if (text.IndexOf("{") >= 0 && text.IndexOf("}") >= 0)
            {
                int startIndex = text.IndexOf("{") + 1;
                int endIndex = text.IndexOf("}", startIndex);
                message = text.Substring(startIndex, endIndex - startIndex);
                if (string.IsNullOrWhiteSpace(message) == false)
                {
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        return false;
    }

    /// <summary>
    /// Generic form of the bracket readers; the + 1 skips only one character, so with a
    /// multi-character firstChar its remaining characters stay at the start of result.
    /// </summary>
    public static bool GetResult(string text, ref string result, string firstChar, string lastChar)
    {
        try
        {
            if (text.IndexOf(firstChar) >= 0 && text.IndexOf(lastChar) >= 0)
            {
                int startIndex = text.IndexOf(firstChar) + 1;
                int endIndex = text.IndexOf(lastChar, startIndex);
                result = text.Substring(startIndex, endIndex - startIndex);
                return true;
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
        
        return false;
    }

    public static string GetMessageWithoutBrackets(string message)
    {
        // Each {...} and [...] group becomes a single space, so words on either side stay apart;
        // brackets are not nested, as the first closing bracket ends the match.
        message = Regex.Replace(message, @"\{[^}]*\}", " ");
        message = Regex.Replace(message, @"\[[^]]*\]", " ");
        return message;
    }

    /// <summary>
    /// Removes every startTag...endTag span entirely, unlike GetMessageWithoutBrackets, which
    /// leaves a space.
    /// </summary>
    public static string RemoveBetween(string message, string startTag, string endTag)
    {
        try
        {
            // A backslash is put in front of each tag so regex characters such as "(" are matched
            // literally, for example tags "(" and ")" give \([^)]*\); the pattern assumes
            // single-character tags.
            string pattern = $@"\{startTag}[^{endTag}]*\{endTag}";

            return Regex.Replace(message, pattern, "");
        }
        catch (Exception e)
        {
            // A pattern that fails to build or match is logged and the message comes back
            // unchanged.
            Logging.Log(e.Message, LogType.Error);
        }

        return message;
    }

    public static void Encrypt(string text, string savePath)
    {
        Encrypt(text, encryptionPassword, savePath);
    }

    /// <summary>
    /// Failures are logged, not thrown, so callers such as SavePrefs cannot tell whether the write
    /// happened.
    /// </summary>
    public static void Encrypt(string text, string password, string savePath)
    {
        try
        {
            byte[] encryptedContent = EncryptString(text, password);
            File.WriteAllBytes(savePath, encryptedContent);
            // With either flag set, the plain text is also written next to the file as savePath +
            // ".json".
            if (Config.saveRawJson || Config.debugBuild)
            {
                File.WriteAllText(savePath + ".json", text);
            }
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    public static string Decrypt(string savePath)
    {
        return Decrypt(savePath, encryptionPassword);
    }

    /// <summary>
    /// Returns "" both for a missing file and for a failed decryption, and the prefs readers parse
    /// that result like any other content.
    /// </summary>
    public static string Decrypt(string savePath, string password)
    {
        if (!File.Exists(savePath))
        {
            return "";
        }

        string text = "";

        try
        {
            byte[] encryptedContent = File.ReadAllBytes(savePath);
            text = DecryptToString(encryptedContent, password);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }

        return text;
    }

    /// <summary>
    /// Produces IV || ciphertext: 16 random bytes followed by AES-CBC with PKCS7 padding (the
    /// Aes.Create defaults). For example, 20 bytes of UTF-8 pad to 32, giving 48 bytes in all.
    /// </summary>
    public static byte[] EncryptString(string toEncrypt, string password)
    {
        var key = GetKey(password);

        using var aesAlgorithm = Aes.Create();

        // A new IV on every call means the same text encrypts to different bytes each time;
        // DecryptToString reads it back from the first 16 bytes.
        var initializationVector = GenerateRandomBytes(AesBlockByteSize);
        using var encryptor = aesAlgorithm.CreateEncryptor(key, initializationVector);

        var toEncryptBytes = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
        var encrypted = encryptor.TransformFinalBlock(toEncryptBytes, 0, toEncryptBytes.Length);
        var result = new byte[initializationVector.Length + encrypted.Length];
        initializationVector.CopyTo(result, 0);
        encrypted.CopyTo(result, initializationVector.Length);
        return result;
    }

    /// <summary>
    /// Reverses EncryptString; the wrong password or damaged data usually throws on padding, and
    /// Decrypt and Init catch that.
    /// </summary>
    public static string DecryptToString(byte[] encryptedData, string password)
    {
        var key = GetKey(password);

        using var aesAlgorithm = Aes.Create();
        var iv = encryptedData.Take(AesBlockByteSize).ToArray();
        var encrypted = encryptedData.Skip(AesBlockByteSize).ToArray();
        using var decryptor = aesAlgorithm.CreateDecryptor(key, iv);
        var decrypted = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return System.Text.Encoding.UTF8.GetString(decrypted);
    }

    /// <summary>
    /// MD5 returns 16 bytes, so the derived key is AES-128; EncryptString and DecryptToString must
    /// derive it the same way to match.
    /// </summary>
    private static byte[] GetKey(string password)
    {
        var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);

        using var md5 = MD5.Create();
        return md5.ComputeHash(passwordBytes);
    }

    private static byte[] GenerateRandomBytes(int numberOfBytes)
    {
        var buffer = new byte[numberOfBytes];
        Random.GetBytes(buffer);
        return buffer;
    }

    /// <summary>
    /// Unlike GetKey, this uses ASCII bytes and SHA-256, giving a 32-byte AES-256 key; non-ASCII
    /// characters in the password encode as '?'.
    /// </summary>
    public static string Decode(string encryptedText, string password)
    {
        var passwordBytes = System.Text.Encoding.ASCII.GetBytes(password);
        using var sha256Hash = System.Security.Cryptography.SHA256.Create();
        var key = sha256Hash.ComputeHash(passwordBytes);
        var iv = new byte[AesBlockByteSize]; // Empty initialization vector for simplicity
        return DecryptString(encryptedText, key, iv);
    }

    /// <summary>
    /// Returns Base64 without the IV prepended, so the caller must supply the same key and IV to
    /// DecryptString; the Key and IV setters reject wrong lengths.
    /// </summary>
    public static string EncryptString(string plainText, byte[] key, byte[] iv)
    {
        Aes aes = Aes.Create();
        aes.Mode = CipherMode.CBC; // Set the mode to CBC
        aes.Key = key;
        aes.IV = iv;

        var memoryStream = new MemoryStream();
        var cryptoTransform = aes.CreateEncryptor();
        var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        cryptoStream.Write(bytes, 0, bytes.Length);
        cryptoStream.FlushFinalBlock();
        byte[] array = memoryStream.ToArray();
        memoryStream.Close();
        cryptoStream.Close();
        return Convert.ToBase64String(array, 0, array.Length);
    }

    /// <summary>
    /// Throws on blank or non-Base64 input instead of returning "", so callers must handle the
    /// exceptions themselves.
    /// </summary>
    public static string DecryptString(string cipherText, byte[] key, byte[] iv)
    {
        if (string.IsNullOrWhiteSpace(cipherText))
        {
            throw new ArgumentException("CipherText is null or empty.");
        }

        // Line breaks and spaces are removed first, so Base64 wrapped across lines still decodes.
        cipherText = cipherText.Replace("\n", "").Replace("\r", "").Replace(" ", "");

        if (!IsBase64String(cipherText))
        {
            throw new FormatException("Input is not valid Base64.");
        }

        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC;
            aes.Key = key;
            aes.IV = iv;

            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                ICryptoTransform decryptor = aes.CreateDecryptor();
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                    // FlushFinalBlock removes the padding before the memory stream is read;
                    // reading the stream any earlier would miss the last block.
                    cryptoStream.FlushFinalBlock();
                    return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Checks by decoding the whole string, so the cost grows with its length, and DecryptString
    /// then decodes it a second time.
    /// </summary>
    public static bool IsBase64String(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
            return false;

        try
        {
            Convert.FromBase64String(base64);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }


    /// <summary>
    /// Cosine similarity: the dot product divided by the product of the vector lengths, ranging
    /// from -1 to 1. For example, [1,0] and [1,1] give 1/(1·√2) ≈ 0.707.
    /// </summary>
    public static double CalculateSimilarity(double[] embedding1, double[] embedding2)
    {
        // Vectors of different lengths return 0 instead of throwing, the same value as orthogonal
        // vectors.
        if (embedding1.Length != embedding2.Length)
        {
            return 0.0;
        }

        double dotProduct = 0.0;
        double normEmbedding1 = 0.0;
        double normEmbedding2 = 0.0;

        for (int i = 0; i < embedding1.Length; i++)
        {
            dotProduct += embedding1[i] * embedding2[i];
            normEmbedding1 += Math.Pow(embedding1[i], 2);
            normEmbedding2 += Math.Pow(embedding2[i], 2);
        }

        normEmbedding1 = Math.Sqrt(normEmbedding1);
        normEmbedding2 = Math.Sqrt(normEmbedding2);

        // An all-zero vector would divide by zero, so it throws instead.
        if (normEmbedding1 == 0 || normEmbedding2 == 0)
        {
            throw new ArgumentException("embedding must not have zero magnitude.");
        }

        double similarity = dotProduct / (normEmbedding1 * normEmbedding2);

        return similarity;
    }

    /// <summary>
    /// Precedence: a UserKey stored in prefs wins, then Config.userKey when useDefaultUserKey is
    /// set, then "UserKey" in config.json. Keys taken from config are not written to prefs, so each
    /// call checks them again.
    /// </summary>
    public static string GetUserKey()
    {
        if (GetPrefs("UserKey", "") == "")
        {
            string configFile = Path.Combine(applicationInstallPath, "config.json");

            if (Config.useDefaultUserKey == true)
            {
                UserKey = Config.userKey;
                return Config.userKey;
            }

            if (File.Exists(configFile))
            {
                JSONNode json = JSONNode.Parse(File.ReadAllText(configFile));
                if (json != null && json["UserKey"] != null)
                {
                    UserKey = json["UserKey"];
                    return json["UserKey"];
                }
            }
        }

        // Reached when prefs holds a key or no config source gave one, in which case "" is
        // returned.
        UserKey = GetPrefs("UserKey", "");
        return GetPrefs("UserKey", "");
    }

    /// <summary>
    /// Re-reads config.json from the install folder on every call; a missing file or key gives "".
    /// Parse and read exceptions are not caught, so they reach the caller, including Init in the
    /// static constructor.
    /// </summary>
    public static string GetConfigValue(string id)
    {
        
        string configFile = Path.Combine(applicationInstallPath, "config.json");

        if (File.Exists(configFile))
        {
            JSONNode json = JSONNode.Parse(File.ReadAllText(configFile));
            if (json != null && json[id] != null)
            {
                return json[id].Value;
            }
        }
        return "";
    }

    public static bool IsValidUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        bool validUrl= Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult)
                        && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

        return validUrl;
    }
    
    public static void DeleteFile(string audioFilePath)
    {
        try
        {
            if (File.Exists(audioFilePath))
                File.Delete(audioFilePath);
        }
        catch (Exception e)
        {
            Logging.Log($"Error deleting file: {e.Message}", LogType.Error);
        }
    }

    public static string GetAppVersion()
    {
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        catch (Exception e)
        {
            Logging.Log($"GetAppVersion exception: {e.Message}", LogType.Error);
        }
        return "";
    }

    /// <summary>
    /// Reads 16-bit samples in the platform byte order and returns their root mean square in 0..1.
    /// For example, samples 16384 and -16384 each normalize to 0.5, the mean square is 0.25 and the
    /// RMS is 0.5.
    /// </summary>
    public static double GetAudioRMSInChunk(byte[] data)
    {
        int sampleCount = data.Length / 2;
        Double Sum = 0;
        for (int i = 0; i < data.Length; i += 2)
        {
            Int16 value = BitConverter.ToInt16(data, i); // Convert byte pair to Int16
            double sample = value / 32768.0; // Normalize to [-1, 1]
            Sum += sample * sample; // Sum squared samples
        }
        // Calculate RMS:
        return Math.Sqrt(Sum / sampleCount); // RMS value
    }

    /// <summary>
    /// Triples the sample count using linear interpolation, so the output is exactly three times
    /// the input length; the name gives the intended rates.
    /// </summary>
    public static byte[] Resample8000to24000Linear(byte[] inputPcm)
    {
        if (inputPcm == null || inputPcm.Length % 2 != 0)
            throw new ArgumentException("Invalid PCM data");

        int inSamples = inputPcm.Length / 2;
        int outSamples = inSamples * 3;
        byte[] output = new byte[outSamples * 2];

        for (int i = 0; i < inSamples - 1; i++)
        {
            short s1 = BitConverter.ToInt16(inputPcm, i * 2);
            short s2 = BitConverter.ToInt16(inputPcm, (i + 1) * 2);

            byte[] b1 = BitConverter.GetBytes(s1);
            output[i * 6 + 0] = b1[0];
            output[i * 6 + 1] = b1[1];

            // Interpolation is done in int and divided with truncation; for s1=0 and s2=300 the
            // three outputs are 0, 100 and 200. The results lie between s1 and s2, so the cast
            // cannot overflow.
            short interp1 = (short)(s1 + (s2 - s1) / 3);
            byte[] b2 = BitConverter.GetBytes(interp1);
            output[i * 6 + 2] = b2[0];
            output[i * 6 + 3] = b2[1];

            short interp2 = (short)(s1 + 2 * (s2 - s1) / 3);
            byte[] b3 = BitConverter.GetBytes(interp2);
            output[i * 6 + 4] = b3[0];
            output[i * 6 + 5] = b3[1];
        }

        // Handle the last sample (copy it 3 times)
        short last = BitConverter.ToInt16(inputPcm, (inSamples - 1) * 2);
        byte[] lastBytes = BitConverter.GetBytes(last);
        // The final input sample has no next sample to interpolate toward, so it fills all three
        // of its output slots.
        int idx = (inSamples - 1) * 3 * 2;
        output[idx + 0] = lastBytes[0];
        output[idx + 1] = lastBytes[1];
        output[idx + 2] = lastBytes[0];
        output[idx + 3] = lastBytes[1];
        output[idx + 4] = lastBytes[0];
        output[idx + 5] = lastBytes[1];

        return output;
    }

    /// <summary>
    /// Halves the rate by keeping the even-indexed samples with no filtering; with an odd count the
    /// last sample is dropped, so 5 samples give the samples at indices 0 and 2.
    /// </summary>
    public static byte[] Resample48000to24000(byte[] inputPcm)
    {
        if (inputPcm == null || inputPcm.Length % 2 != 0)
            throw new ArgumentException("Invalid PCM data");

        int inSamples = inputPcm.Length / 2;
        int outSamples = inSamples / 2;
        byte[] outputPcm = new byte[outSamples * 2];

        for (int i = 0; i < outSamples; i++)
        {
            int inIndex = i * 2 * 2; // skip 2 samples per output
            outputPcm[i * 2] = inputPcm[inIndex];
            outputPcm[i * 2 + 1] = inputPcm[inIndex + 1];
        }

        return outputPcm;
    }

    /// <summary>
    /// Like Resample48000to24000, but each output is the average of a sample pair, which smooths
    /// high frequencies before the samples are dropped.
    /// </summary>
    public static byte[] Resample48000to24000WithFilter(byte[] inputPcm)
    {
        if (inputPcm == null || inputPcm.Length % 2 != 0)
            throw new ArgumentException("Invalid PCM data");

        int inSamples = inputPcm.Length / 2;
        int outSamples = inSamples / 2;
        byte[] outputPcm = new byte[outSamples * 2];

        for (int i = 0; i < outSamples; i++)
        {
            int idx1 = i * 2 * 2;
            // Math.Min keeps idx2 inside the buffer, so a read never runs past the last sample.
            int idx2 = Math.Min(idx1 + 2, inputPcm.Length - 2);

            short s1 = BitConverter.ToInt16(inputPcm, idx1);
            short s2 = BitConverter.ToInt16(inputPcm, idx2);

            // The sum is computed in int before halving, so it cannot overflow; for example, 100
            // and 201 average to 150.
            short avg = (short)((s1 + s2) / 2);
            byte[] b = BitConverter.GetBytes(avg);
            outputPcm[i * 2] = b[0];
            outputPcm[i * 2 + 1] = b[1];
        }

        return outputPcm;
    }

    /// <summary>
    /// Treats pcmData as raw 16-bit mono PCM, resamples it as float samples with the WDL resampler
    /// and converts back to 16-bit.
    /// </summary>
    public static byte[] ChangeSampleRate(byte[] pcmData, int originalSampleRate, int targetSampleRate)
    {
        WaveFormat originalFormat = new WaveFormat(originalSampleRate, 16, 1);
        WaveFormat targetFormat = new WaveFormat(targetSampleRate, 16, 1);
        try
        {
            using (var memStream = new MemoryStream(pcmData))
            using (var originalStream = new RawSourceWaveStream(memStream, originalFormat))
            {
                var resampler = new WdlResamplingSampleProvider(originalStream.ToSampleProvider(), targetFormat.SampleRate).ToWaveProvider16();
                using (var resampledStream = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = resampler.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        resampledStream.Write(buffer, 0, bytesRead);
                    }
                    return resampledStream.ToArray();
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log($"ChangeSampleRate exception: {e.Message}", LogType.Error);
        }
        // On failure the input comes back unchanged and still at the original rate; only the
        // length shows that no conversion took place.
        return pcmData;
    }

    /// <summary>
    /// One-off batch job that converts the listed MP3 prompts in the voice folder under speech to
    /// 16 kHz and writes them to its New subfolder, keeping the bit depth and channel count.
    /// </summary>
    public static void ChangeAudioFilesSampleRate()
    {
        List<string> audioFiles = new List<string>()
        {
            "der-gewuenschte-gespraechspartner-ist-nicht-erreichbar",
            "die-nachricht-konnte-nicht-uebermittelt-werden",
            "die-nachricht-wurde-uebermittelt",
            "die-nachricht-wurde-versendet",
            "einen-moment-bitte",
            "entschuldige-ich-konnte-deine-anfrage-nicht-verstehen",
            "kann-ich-ihnen-weiter-behilflich-sein",
            "soll-ich-ihm-eine-nachricht-hinterlassen",

            "warte-1",
            "warte-2",
            "warte-3",
            "warte-4",
            "warte-5",
            "warte-6",
        };

        int targetRate = 16000;
        string folderPath = Path.Combine(applicationInstallPath, "speech", "Shimmer", "New");
        if(Directory.Exists(folderPath) == false)
        {
            Directory.CreateDirectory(folderPath);
        }

        foreach (var name in audioFiles)
        {
            string audioPath = Path.Combine(applicationInstallPath, "speech", "Shimmer", name + ".mp3");
            if(File.Exists(audioPath))
            {
                try
                {
                    using (var mp3Reader = new Mp3FileReader(audioPath))
                    {
                        using var pcmStream = WaveFormatConversionStream.CreatePcmStream(mp3Reader);
                        // MediaFoundationResampler relies on Windows Media Foundation, so this
                        // conversion runs only on Windows.
                        using var resampler = new MediaFoundationResampler(pcmStream, new WaveFormat(targetRate, pcmStream.WaveFormat.BitsPerSample, pcmStream.WaveFormat.Channels));
                        resampler.ResamplerQuality = 60;

                        var outputPath = Path.Combine(folderPath, name + ".mp3");

                        using (var mp3Writer = new LameMP3FileWriter(outputPath, resampler.WaveFormat, LAMEPreset.STANDARD, null))
                        {
                            byte[] buffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = resampler.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                mp3Writer.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Per-file errors are written to the console and the loop continues with the
                    // next name; missing files are logged below instead.
                    Console.WriteLine($"Error processing file {name}: {e.Message}");
                }
            }
            else
            {
                Logging.Log($"File not exists {audioPath}", LogType.System);
            }
        }
    }


    /// <summary>
    /// Assumes the bytes are raw 16 kHz 16-bit mono PCM and encodes them with the LAME VBR_90
    /// preset; exceptions are not caught here.
    /// </summary>
    public static void SaveAudioAsMp3(List<byte> audioBytes, string filePath)
    {
        using var ms = new MemoryStream(audioBytes.ToArray());
        using (var reader = new RawSourceWaveStream(ms, new WaveFormat(16000, 16, 1)))
        using (var writer = new LameMP3FileWriter(filePath, reader.WaveFormat, LAMEPreset.VBR_90, null))
        {
            reader.CopyTo(writer);
        }
        if (File.Exists(filePath) == true)
        {
            Logging.Log("Saved MP3 to: " + filePath, LogType.System);
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first line starting with "headerName:", ignoring case, for
    /// example "Call-ID: abc" gives "abc"; returns "" if there is none.
    /// </summary>
    public static string ExtractHeaderValue(StringBuilder message, string headerName)
    {
        var lines = message.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        foreach (var line in lines)
        {
            if (line.StartsWith(headerName + ":", StringComparison.OrdinalIgnoreCase))
            {
                return line.Substring(headerName.Length + 1).Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Looks only at Contact and From lines, in message order, and returns the digits right after
    /// the first lowercase "sip:". For example, "From: &lt;sip:4930123@host&gt;" gives "4930123";
    /// with no match it returns "".
    /// </summary>
    public static string ExtractPhoneNumber(StringBuilder message)
    {
        try
        {
            if (message == null || message.Length == 0)
            {
                return "";
            }
            var lines = message.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            var phonePattern = @"sip:(\d+)";

            foreach (var line in lines)
            {
                if (line.StartsWith("Contact:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
                {
                    var match = Regex.Match(line, phonePattern);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Logging.Log($"ExtractPhoneNumber exception: {e.Message}", LogType.Error);
        }

        return "";
    }

    /// <summary>
    /// Searches the whole text for "sip:" and then "Sip:" followed by digits. Unlike the
    /// StringBuilder overload, it returns the input unchanged when neither matches, so
    /// "sip:alice@x" comes back as is.
    /// </summary>
    public static string ExtractPhoneNumber(string sipMessage)
    {
        try
        {
            var phonePattern = @"sip:(\d+)";

            var match = Regex.Match(sipMessage, phonePattern);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            phonePattern = @"Sip:(\d+)";
            match = Regex.Match(sipMessage, phonePattern);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }
        catch (Exception e)
        {
            Logging.Log($"ExtractPhoneNumber exception: {e.Message}", LogType.Error);
        }
        return sipMessage;
    }

    /// <summary>
    /// Splits "host:port" into its two parts, for example "proxy:5060" gives "proxy" and 5060. Any
    /// other shape, such as a port outside 1–65535, text after the colon or several colons, leaves
    /// address as the full string with port 0.
    /// </summary>
    public static void SetOutboundProxy(string fullAddress, ref string address, ref int port)
    {
        try
        {
            if (string.IsNullOrEmpty(fullAddress))
            {
                address = fullAddress;
                port = 0;
                return;
            }

            string[] parts = fullAddress.Split(':');

            if (parts.Length == 2)
            {
                if (int.TryParse(parts[1], out int parsedPort))
                {
                    if (parsedPort >= 1 && parsedPort <= 65535)
                    {
                        address = parts[0];
                        port = parsedPort;
                    }
                    else
                    {
                        address = fullAddress;
                        port = 0;
                    }
                }
                else
                {
                    address = fullAddress;
                    port = 0;
                }
            }
            else
            {
                address = fullAddress;
                port = 0;
            }
        }
        catch (Exception e)
        {
            address = fullAddress;
            port = 0;
            Logging.Log($"SetOutboundProxy exception: {e.Message}", LogType.Error);
        }
    }
}
