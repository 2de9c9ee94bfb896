/*
 * Converts a pwKeyPre.xml file found next to the executable from an older layout, in which
 * elements carry an "encrypted" attribute, to plain text, using a password given as the first
 * command-line argument. Main locates the file and hands it to Program.ConvertpwFile. That method
 * loads the file into the shared m_document, verifies the password, decrypts entries in place,
 * blanks the stored password and saves back to the same path. All cipher work goes through
 * pwEncrypt, whose mode-switched EncryptText and DecryptText choose between pass-through, double
 * Base64 and AES keyed from its userPw property. The password check re-encrypts the given password
 * with itself and compares the result with the stored text, which works because AES output here is
 * repeatable for a given password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Linq;

namespace pwKeyPre
{
    /// <summary>
    /// Holds one password in userPw and converts text into and out of the chosen encryptMode. Each
    /// AES call derives its key anew from the current userPw, so one instance can be reused with a
    /// different key just by changing that property.
    /// </summary>
    public class pwEncrypt
    {
        /// <summary>
        /// The numeric values are what the "encrypted" XML attribute holds and what
        /// string_to_encryptMode parses. COUNT only marks the upper bound for range checks and is
        /// itself mapped back to NONE.
        /// </summary>
        public enum encryptMode
        {
            NONE = 0,     // 0
            AES = 1,      // 1
            BASE64 = 2,   // 2
            COUNT = 3     // 3
        };

        public pwEncrypt()
        {
            userPw = "";
        }

        /// <summary>
        /// Source of the AES key: every AES call hashes and derives from its current value, so it
        /// must be set before encrypting or decrypting in AES mode.
        /// </summary>
        public String userPw { get; set; }
        /////////////////////////////////////////////////////////////////////////////////////
        // converting encryptMode to and from different types
        /////////////////////////////////////////////////////////////////////////////////////
        static public encryptMode int_to_encryptMode(int mode)
        {
            // Anything outside 0..2 falls back to NONE rather than failing: 2 gives BASE64, while
            // 3 (COUNT) or -1 give NONE.
            if ((mode < 0) || (mode >= (int)encryptMode.COUNT))
                return encryptMode.NONE;
            return (encryptMode)mode;
        }

        static public int encryptMode_to_int(encryptMode mode)
        {
            return (int)mode;
        }

        static public encryptMode string_to_encryptMode(String mode)
        {
            int i;
            // Non-numeric text such as "abc" or "" yields NONE; parsed numbers still pass through
            // the range check, so "1" gives AES and "9" gives NONE.
            if (!Int32.TryParse(mode, out i))
                return encryptMode.NONE;
            return int_to_encryptMode(i);
        }

        static public String encryptMode_to_string(encryptMode mode)
        {
            // Inverse of string_to_encryptMode for the valid modes, e.g. AES becomes "1".
            return encryptMode_to_int(mode).ToString();
        }

        
        /////////////////////////////////////////////////////////////////////////////////////
        //AES
        /////////////////////////////////////////////////////////////////////////////////////
        private byte[] combine_bytes(byte[] first, byte[] second)
        {
            // The result is first followed by second; get_underived_bytes passes the fixed key
            // bytes first, so swapping the arguments would change every derived key.
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }

        private byte[] char_array_to_byte_array(char[] char_array)
        {
            byte[] bytes = new byte[char_array.Length];
            // Buffer.BlockCopy counts bytes, not chars, so the result has exactly one byte per
            // char taken from the start of the chars' memory. The AES key depends on this exact
            // layout, so changing the conversion would make existing ciphertext undecryptable.
            Buffer.BlockCopy(char_array, 0, bytes, 0, char_array.Length);
            return bytes;
        }

        private byte[] get_underived_bytes()
        {
            char[] chars_of_pw = userPw.ToCharArray();
            if (chars_of_pw.Length < 4)
            {
                chars_of_pw[0] = 'X';
                chars_of_pw[1] = 'X';
            }

            //we add an additional fixed key to pw to make a additional salt 
            //there is no need to store a salt in the pwKey file this way
            char[] key_of_salt_together = "KEY_PLACEHOLDER".ToCharArray();

            byte[] bytesToHash_ORG = char_array_to_byte_array(chars_of_pw);

            byte[] bytesToHash_KEY = char_array_to_byte_array(key_of_salt_together);

            // The fixed bytes come first and the password bytes after. SHA-256 always yields 32
            // bytes whatever the password length, and that hash is the PBKDF2 input in
            // get_derived_bytes.
            byte[] bytesToHash = combine_bytes(bytesToHash_KEY, bytesToHash_ORG);

            return SHA256.Create().ComputeHash(bytesToHash);
        }

        private Rfc2898DeriveBytes get_derived_bytes()
        {
            byte[] sha256Hash = get_underived_bytes();
            // The salt is a fixed constant, so the same password always derives the same key and
            // IV; check_user_pw's comparison of a freshly encrypted password with the stored one
            // relies on this.
            byte[] saltArray = { 0, 0, 0, 0, 0, 0, 0, 0 };
            // PBKDF2 with 1000 iterations. The returned object is a byte stream, so the order of
            // GetBytes calls decides which bytes become the key and which become the IV.
            return new Rfc2898DeriveBytes(sha256Hash, saltArray, 1000);
        }

        private byte[] AES_EncryptBytes(byte[] bytesToBeEncrypted)
        {
            byte[] encryptedBytes = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // A fresh derivation object per call restarts the byte stream, so encryption
                    // and decryption both read the first 32 bytes as key and the next 16 as IV;
                    // the key must be read before the IV in both methods.
                    Rfc2898DeriveBytes derived_bytes = get_derived_bytes();
                    AES.Key = derived_bytes.GetBytes(AES.KeySize / 8);
                    AES.IV = derived_bytes.GetBytes(AES.BlockSize / 8);

                    // CBC with the default PKCS7 padding of RijndaelManaged pads output to whole
                    // 16-byte blocks: a 5-byte input gives 16 bytes, a 16-byte input gives 32.
                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing the CryptoStream writes the final padded block into ms; reading
                        // ms before this would miss it.
                        cs.Close();
                    }

                    // MemoryStream.ToArray still returns the data after the CryptoStream has
                    // closed the stream.
                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes;
        }

        private byte[] AES_DecryptBytes(byte[] bytesToBeDecrypted)
        {
            byte[] decryptedBytes = null;

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // Must derive key and IV exactly as AES_EncryptBytes does, or the data cannot
                    // be recovered.
                    Rfc2898DeriveBytes derived_bytes = get_derived_bytes();
                    AES.Key = derived_bytes.GetBytes(AES.KeySize / 8);
                    AES.IV = derived_bytes.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    // Padding is checked and stripped when this stream closes, so invalid padding
                    // surfaces as an exception there, which AES_DecryptText catches.
                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }
            return decryptedBytes;
        }

        /// <summary>
        /// The UTF-8 bytes of input are AES-encrypted and returned as Base64. Any exception is
        /// caught and reported as its full ToString text in errorMessage, and the output is then
        /// empty.
        /// </summary>
        private string AES_EncryptText(string input, ref string errorMessage)
        {
            errorMessage = "";
            string output = "";
            try
            {
                byte[] txtBytes = System.Text.Encoding.UTF8.GetBytes(input);

                byte[] endBytes = AES_EncryptBytes(txtBytes);

                // For example, 5 UTF-8 bytes become one 16-byte block and so 24 Base64 characters.
                output = Convert.ToBase64String(endBytes);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                output = "";
            }
            return output;
        }

        /// <summary>
        /// Reverses AES_EncryptText: Base64 decode, AES decrypt, UTF-8 decode. Bad Base64 or a
        /// failed decrypt gives an empty result and a non-empty errorMessage, which callers test to
        /// detect failure.
        /// </summary>
        private string AES_DecryptText(string input, ref string errorMessage)
        {
            errorMessage = "";
            string output = "";
            try
            {
                byte[] txtBytes = Convert.FromBase64String(input);

                byte[] endBytes = AES_DecryptBytes(txtBytes);

                output = System.Text.Encoding.UTF8.GetString(endBytes);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                output = "";
            }
            return output;
        }
        /////////////////////////////////////////////////////////////////////////////////////
        //BASE64
        /////////////////////////////////////////////////////////////////////////////////////
        private byte[] BASE64_EncryptBytes(byte[] bytesToBeEncrypted)
        {
            // Bytes become Base64 text, and that text's UTF-8 bytes are returned, so the result is
            // itself ASCII Base64.
            string encodedString = Convert.ToBase64String(bytesToBeEncrypted);  
            return System.Text.Encoding.UTF8.GetBytes(encodedString);  
        }

        private byte[] BASE64_DecryptBytes(byte[] bytesToBeDecrypted)
        {  
            string encodedData = System.Text.Encoding.UTF8.GetString(bytesToBeDecrypted);  
            return Convert.FromBase64String(encodedData);  
        }

        /// <summary>
        /// Base64 is applied twice, once inside BASE64_EncryptBytes and once here. For "hi", the
        /// UTF-8 bytes 68 69 become "aGk=", whose bytes encode to "YUdrPQ==", the returned text.
        /// </summary>
        public string BASE64_EncryptText(string input, ref string errorMessage)
        {
            errorMessage = "";
            string output = "";
            try
            {
                byte[] txtBytes = System.Text.Encoding.UTF8.GetBytes(input);

                byte[] endBytes = BASE64_EncryptBytes(txtBytes);

                output = Convert.ToBase64String(endBytes);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                output = "";
            }
            return output;
        }

        /// <summary>
        /// Undoes both Base64 layers in reverse order. Input that is not valid Base64, such as
        /// plain "hi", is caught and gives an empty string with the exception text in errorMessage.
        /// </summary>
        public string BASE64_DecryptText(string input, ref string errorMessage)
        {
            errorMessage = "";
            string output = "";
            try
            {
                byte[] txtBytes = Convert.FromBase64String(input);

                byte[] endBytes = BASE64_DecryptBytes(txtBytes);

                output = System.Text.Encoding.UTF8.GetString(endBytes);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                output = "";
            }
            return output;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        //encryption selectable by encryption mode
        /////////////////////////////////////////////////////////////////////////////////////
        private byte[] EncryptBytes(encryptMode mode, byte[] bytesToBeEncrypted)
        {
            // COUNT matches no case, so the result stays null; NONE returns the same array
            // instance unchanged.
            byte[] encryptedBytes = null;
            switch (mode)
            {
                case encryptMode.NONE:
                    encryptedBytes = bytesToBeEncrypted;
                    break;
                case encryptMode.BASE64:
                    encryptedBytes = BASE64_EncryptBytes(bytesToBeEncrypted);
                    break;
                case encryptMode.AES:
                    encryptedBytes = AES_EncryptBytes(bytesToBeEncrypted);
                    break;
            }
            return encryptedBytes;
        }
        
        private byte[] DecryptBytes(encryptMode mode, byte[] bytesToBeDecrypted)
        {
            // Same dispatch as EncryptBytes: COUNT gives null and NONE hands back the input array
            // itself.
            byte[] decryptedBytes = null;
            switch (mode)
            {
                case encryptMode.NONE:
                    decryptedBytes = bytesToBeDecrypted;
                    break;
                case encryptMode.BASE64:
                    decryptedBytes = BASE64_DecryptBytes(bytesToBeDecrypted);
                    break;
                case encryptMode.AES:
                    decryptedBytes = AES_DecryptBytes(bytesToBeDecrypted);
                    break;
            }
            return decryptedBytes;
        }
        
        /// <summary>
        /// Dispatches on mode. NONE returns input as is and leaves errorMessage untouched, so
        /// callers should clear it first. COUNT returns an empty string without any error text.
        /// </summary>
        public string EncryptText(encryptMode mode, string input, ref string errorMessage)
        {
            string output = "";
            switch (mode)
            {
                case encryptMode.NONE:
                    output = input;
                    break;
                case encryptMode.BASE64:
                    output = BASE64_EncryptText(input, ref errorMessage);
                    break;
                case encryptMode.AES:
                    output = AES_EncryptText(input, ref errorMessage);
                    break;
            }
            return output;
        }

        /// <summary>
        /// Mirror of EncryptText for decryption, with the same NONE and COUNT behaviour.
        /// </summary>
        public string DecryptText(encryptMode mode, string input, ref string errorMessage)
        {
            string output = "";
            switch (mode)
            {
                case encryptMode.NONE:
                    output = input;
                    break;
                case encryptMode.BASE64:
                    output = BASE64_DecryptText(input, ref errorMessage);
                    break;
                case encryptMode.AES:
                    output = AES_DecryptText(input, ref errorMessage);
                    break;
            }
            return output;
        }

    }

    /// <summary>
    /// Keeps the loaded XML in m_document across calls. ReadXmlDocument must succeed before the
    /// lookup, check, decrypt and write methods, which all work on that one in-memory document.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The values become the process exit code returned by Main, e.g. 2 for a wrong password
        /// and 4 for an unreadable file.
        /// </summary>
        public enum ExitCode
        {
            Success = 0,
            EmptyPasssword = 1,
            InvalidPassword = 2,
            InvalidFilename = 3,
            ReadingXmlFailed = 4,
            DecryptXmlFailed = 5,
            WritingXmlFailed = 6,
            UnknownError = 10,
        };


        /// <summary>
        /// Set by ReadXmlDocument and null before that or after a failed load. IsOldXMLFormat and
        /// DecryptAllXMLData dereference it directly, so they must only run after a successful
        /// load.
        /// </summary>
        XDocument m_document;

        public Program()
        {
            m_document = null;
        }

        XElement get_root_element(string tag, ref string errorMessage)
        {
            // Returns the first descendant of the document root named tag, or the root itself when
            // there is none. Null means no document or a failed query. So with no "settings"
            // element, the settings lookups search the whole document.
            XElement root = null;
            if (m_document != null)
            {
                root = m_document.Root;
                try
                {
                    IEnumerable<XElement> elements_tag = m_document.Root.Descendants(tag);
                    if(elements_tag.Count() > 0)
                    {
                        root = elements_tag.First();
                    }
                }
                catch (System.Exception e)
                {
                    errorMessage = e.ToString();
                    root = null;
                }
            }
            return root;
        }

        XElement get_root_element_settings(ref string errorMessage)
        {
            return get_root_element("settings", ref errorMessage);
        }

        /// <summary>
        /// Looks for tag anywhere below the settings element, not only among its direct children,
        /// and returns the first match or null. errorMessage receives text only on an exception.
        /// </summary>
        XElement get_settings_element(string tag, ref string errorMessage)
        {
            XElement xel = null;

            XElement rootsettings = get_root_element_settings(ref errorMessage);
            if (rootsettings != null)
            {
                try
                {
                    IEnumerable<XElement> elements_tag = rootsettings.Descendants(tag);
                    xel = elements_tag.Count() > 0 ? elements_tag.First() : null;
                }
                catch (System.Exception e)
                {
                    errorMessage = e.ToString();
                }
            }
            return xel;
        }

        /// <summary>
        /// Succeeds only if errorMessage ends up empty, and it is never cleared here, so the caller
        /// must pass an empty string. The given password needs at least four characters, and so
        /// does the stored pw value. Then pw, encrypted under itself in encrypt_mode, must equal
        /// the stored text exactly.
        /// </summary>
        public bool check_user_pw(pwEncrypt.encryptMode encrypt_mode, string pw, ref string errorMessage)
        {
            int Zeichen_min = 4;

            if (pw == "")
            {
                errorMessage = "password must not be empty";
            }
            else if (pw.Length < Zeichen_min)
            {
                errorMessage = "password must have a minimum of " + Zeichen_min + " characters";
            }
            else
            {
                // temp collects lookup errors separately so they can be appended in parentheses to
                // the main message.
                string temp = "";
                XElement pw_element = get_settings_element("pw", ref temp);
                if (pw_element == null)
                {
                    errorMessage = "pw not found in settings section of xml-file";
                    if (temp != "")
                    {
                        errorMessage += " (";
                        errorMessage += temp;
                        errorMessage += ")";
                    }
                }
                else
                {
                    string masterkey_check_from_xml = pw_element.Value;

                    if (masterkey_check_from_xml.Length < Zeichen_min)
                    {
                        errorMessage = "invalid pw in settings section of xml-file";
                    }
                    else
                    {
                        pwEncrypt pwe = new pwEncrypt();
                        pwe.userPw = pw;

                        temp = "";
                        // The password is both the key (userPw) and the plaintext. With AES the
                        // fixed salt makes this repeatable, so a correct password reproduces the
                        // stored Base64 string. With NONE the stored value would simply have to
                        // equal the password.
                        masterkey_check_from_xml = pwe.EncryptText(encrypt_mode, pw, ref temp);
                        if (masterkey_check_from_xml != pw_element.Value)
                        {
                            errorMessage = "invalid password";
                            if (temp != "")
                            {
                                errorMessage += " (";
                                errorMessage += temp;
                                errorMessage += ")";
                            }
                        }
                    }
                }
            }
            return errorMessage == "";
        }

        /// <summary>
        /// Overwrites the settings pw value with "NONE" and deletes a settings ps element if
        /// present; a missing ps is not an error. Only a missing pw fails, and as in check_user_pw
        /// the incoming errorMessage must be empty for a true result.
        /// </summary>
        public bool remove_user_pw(ref string errorMessage)
        {
            string temp = "";
            XElement pw_element = get_settings_element("pw", ref temp);
            if (pw_element == null)
            {
                errorMessage = "pw not found in settings section of xml-file";
                if (temp != "")
                {
                    errorMessage = errorMessage + " (";
                    errorMessage = errorMessage + temp;
                    errorMessage = errorMessage + ")";
                }
            }
            else
            {
                pw_element.Value = "NONE";

                temp = "";
                XElement ps_element = get_settings_element("ps", ref temp);
                if (ps_element != null)
                {
                    ps_element.Value = "NONE";
                    ps_element.Remove();
                }
            }
            return errorMessage == "";
        }

        /// <summary>
        /// Returns the attribute's text, or an empty string when it is absent, so callers cannot
        /// tell a missing attribute from an empty one.
        /// </summary>
        string ReadAttribute(XElement key, string name)
        {
              XAttribute attribute = key.Attribute(name);

              if(attribute != null)
              {
                   return attribute.Value;
              }

              return "";
        }

        /// <summary>
        /// A missing or empty "encrypted" attribute means NONE; otherwise the text is parsed, so
        /// "1" gives AES, "2" gives BASE64 and anything else gives NONE.
        /// </summary>
        pwEncrypt.encryptMode ReadAttribute_Encrypted(XElement key)
        {
              string value = ReadAttribute(key, "encrypted");
              if (value != "")
              {
                  return pwEncrypt.string_to_encryptMode(value);
              }

              return pwEncrypt.encryptMode.NONE;
        }
        
        /// <summary>
        /// Reports whether an attribute was actually removed. An empty name is rejected before
        /// Attribute is called, since an XName cannot be built from an empty string.
        /// </summary>
        bool RemoveAttribute(XElement key, string name)
        {
            bool found = false;
            if (name != "")
            {
                XAttribute attribute = key.Attribute(name);

                if (attribute != null)
                {
                    attribute.Remove();
                    found = true;
                }
            }

            return found;
        }

        //make sure in advance we have a old pwKey.XML-file
        bool IsOldXMLFormat()
        {
            // True as soon as any key, url, user, email, pw or note element anywhere carries an
            // "encrypted" attribute, whatever its value. After a full DecryptAllXMLData run none
            // of them carries it, so a converted file counts as new.
            bool found = false;
            XName[] tags = { "key", "url", "user", "email", "pw", "note" };
            for (int i = 0; i < tags.Length; i++)
            {
                if(!found)
                {
                    var tagsXML = m_document.Descendants(tags[i]);
                    
                    foreach(XElement tagXML in tagsXML)
                    {
                        if(!found)
                        {
                            XAttribute attribute = tagXML.Attribute("encrypted");

                            if (attribute != null)
                            {
                                found = true;
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Works in two passes over m_document. First, each key element's name attribute is
        /// decrypted with a fixed literal key and moved into a leading name child element. Then the
        /// text of url, user, email, pw and note elements is decrypted with the user's password.
        /// The first decrypt error returns false at once and leaves the document partly converted
        /// in memory; ConvertpwFile then skips writing, so the file on disk stays as it was.
        /// </summary>
        bool DecryptAllXMLData(string userPassword, ref string errorMessage)
        {
            errorMessage = "";

            // A document without any encrypted attribute is left untouched and counts as success.
            if (IsOldXMLFormat())
            {
                pwEncrypt pwe = new pwEncrypt();
                pwe.userPw = "OLD_FORMAT_KEY_PLACEHOLDER";

                var tagsXML = m_document.Descendants("key");
                foreach (XElement tagXML in tagsXML)
                {
                    XAttribute attribute = tagXML.Attribute("name");
                    if (attribute != null)
                    {
                        // value keeps the raw attribute text so that an unencrypted name is still
                        // moved as is.
                        string value = attribute.Value;
                        if (attribute.Value != "")
                        {
                            pwEncrypt.encryptMode mode = ReadAttribute_Encrypted(tagXML);
                            // A mode that parses to NONE, including unknown numbers, leaves the
                            // name as plain text.
                            if (mode != pwEncrypt.encryptMode.NONE)
                            {
                                attribute.Value = pwe.DecryptText(mode, value, ref errorMessage);
                                if (errorMessage != "")
                                    return false;
                                value = attribute.Value;
                            }
                        }
                        // The attribute is dropped whenever it existed, even if empty, and is
                        // replaced by a name element. For example, <key name="x"
                        // encrypted="0"><url/></key> becomes <key><name>x</name><url/></key>.
                        RemoveAttribute(tagXML, "name");

                        XElement name_element = new XElement("name");
                        name_element.Value = value;
                        // Inserting before the first node keeps name as the first child; an
                        // element with no children gets it appended instead, since FirstNode is
                        // null.
                        if(tagXML.FirstNode == null)
                        {
                            tagXML.Add(name_element);
                        }
                        else
                        {
                            tagXML.FirstNode.AddBeforeSelf(name_element);
                        }
                    }
                    // Runs for every key element, with or without a name attribute.
                    RemoveAttribute(tagXML, "encrypted");
                }

                //now try to decrypt the content of all other relevant tags

                pwe.userPw = userPassword;

                // From here on pwe derives its AES key from the user's password, so the key names
                // above must be finished first, since they use the fixed key.
                XName[] tags = { "url", "user", "email", "pw", "note" };
                for (int i = 0; i < tags.Length; i++)
                {
                    var contentTagsXML = m_document.Descendants(tags[i]);
                    foreach (XElement tagXML in contentTagsXML)
                    {
                        string value = tagXML.Value;
                        // Empty elements are never decrypted but still lose their encrypted
                        // attribute.
                        if (value != "")
                        {
                            pwEncrypt.encryptMode mode = ReadAttribute_Encrypted(tagXML);
                            if (mode != pwEncrypt.encryptMode.NONE)
                            {
                                // Assigning Value replaces all content of the element with the
                                // decrypted text.
                                tagXML.Value = pwe.DecryptText(mode, value, ref errorMessage);
                                if (errorMessage != "")
                                    return false;
                            }
                        }
                        RemoveAttribute(tagXML, "encrypted");
                    }
                }
            }

            return errorMessage == "";
        }

        /// <summary>
        /// Loads the file into m_document, clearing any previous document first. A missing file, a
        /// load exception or a document without a root all return false with m_document null. In
        /// the last two cases errorMessage ends up as the fixed "failed to open" text in place of
        /// the exception message.
        /// </summary>
        bool ReadXmlDocument(string pwKeyFilePathName, ref string errorMessage)
        {
            errorMessage = "";
            m_document = null;

            if (!File.Exists(pwKeyFilePathName))
            {
                errorMessage = "document \"" + pwKeyFilePathName + "\" does not exist";
                Console.WriteLine("FATAL ERROR: " + errorMessage);
                return false;
            }

            try
            {
                m_document = XDocument.Load(pwKeyFilePathName);

                // A loaded document with no root element is treated as a failed load.
                if ((m_document != null) && (m_document.Root == null))
                {
                    m_document = null;
                }
            }
            catch (System.Exception e)
            {
                errorMessage = e.Message;
                m_document = null;
            }

            if (m_document == null)
            {
                errorMessage = "failed to open pwKey.xml";
                Console.WriteLine("FATAL ERROR: " + errorMessage);
                return false;
            }
             
            return true;
        }

        /// <summary>
        /// Saves m_document over the given path. It requires a prior successful ReadXmlDocument and
        /// reports a save exception's message instead of throwing.
        /// </summary>
        bool WriteXmlDocument(string pwKeyFilePathName, ref string errorMessage)
        {
            errorMessage = "";

            if (m_document == null)
            {
                errorMessage = "document not open";
                Console.WriteLine("FATAL ERROR: " + errorMessage);
                return false;
            }

            try
            {
                m_document.Save(pwKeyFilePathName);
            }
            catch (System.Exception e)
            {
                errorMessage = e.Message;
                Console.WriteLine("FATAL ERROR: " + errorMessage);
                return false;
            }
             
            return true;
        }

        /// <summary>
        /// Runs the stages in a fixed order: read, format check, password check, decryption,
        /// password removal, write. Each failing stage sets its own exitCode and skips the rest. A
        /// file already in the new format returns true with Success and is not rewritten. The
        /// result is true exactly when exitCode is still Success.
        /// </summary>
        public bool ConvertpwFile(string userPassword, string pwKeyFilePathName, ref ExitCode exitCode)
        {
            string errorMessage = "";
            exitCode = ExitCode.Success;

            Console.WriteLine("reading XML-File: \"" + pwKeyFilePathName + "\"");
            if (!ReadXmlDocument(pwKeyFilePathName, ref errorMessage))
            {
                exitCode = ExitCode.ReadingXmlFailed;
                Console.WriteLine("ERROR: failed to read XML-File: \"" + pwKeyFilePathName + "\" (" + errorMessage + ")");
            }
            else
            {
                // check_user_pw reports success only when this string starts out empty.
                errorMessage = "";

                if (!IsOldXMLFormat())
                {
                    Console.WriteLine("XML-File has already the new format - conversion NOT needed");
                    return true;
                }

                // The password is always checked with AES, whatever modes the file's encrypted
                // attributes record.
                if (!check_user_pw(pwEncrypt.encryptMode.AES, userPassword, ref errorMessage))
                {
                    exitCode = ExitCode.InvalidPassword;
                    Console.WriteLine("ERROR: incorrect password (" + errorMessage + ")");
                }
                else
                {
                    Console.WriteLine("=======================================");
                    Console.WriteLine("Valid Password found");
                    Console.WriteLine("=======================================");

                    if (!DecryptAllXMLData(userPassword, ref errorMessage))
                    {
                        exitCode = ExitCode.DecryptXmlFailed;
                        Console.WriteLine("ERROR: failed to decrypt XML-File (" + errorMessage + ")");
                    }
                    else
                    {
                        // Reached only after a full decryption, so errorMessage is empty here,
                        // which remove_user_pw needs in order to return true.
                        if (!remove_user_pw(ref errorMessage))
                        {
                            //simply out a warning ; not a real error
                            Console.WriteLine("ERROR: failed to remove user password (" + errorMessage + ")");
                        }

                        Console.WriteLine("writing XML-File: \"" + pwKeyFilePathName + "\"");

                        errorMessage = "";
                        if (!WriteXmlDocument(pwKeyFilePathName, ref errorMessage))
                        {
                            exitCode = ExitCode.WritingXmlFailed;
                            Console.WriteLine("ERROR: failed to write XML-File: \"" + pwKeyFilePathName + "\" (" + errorMessage + ")");
                        }
                    }

                }

            }

            return exitCode == ExitCode.Success;
        }

        ///////////////////////////////////////////////////
        // MAIN
        ///////////////////////////////////////////////////
        static string GetXMLPathFileName(ref string errorMessage)
        {
          // Returns the full path of pwKeyPre.xml in the application's base directory, or an empty
          // string with errorMessage set when the folder or file is missing; Main tests for that
          // empty return.
          string filePathName = "";

          string folderFilePath = System.AppDomain.CurrentDomain.BaseDirectory;

          DirectoryInfo inFolder = new DirectoryInfo(folderFilePath);
          if (!inFolder.Exists)
          {
            errorMessage = "folder \"" + folderFilePath + "\" not found";
          }
          else
          {
            string in_filePathName = System.IO.Path.Combine(folderFilePath, "pwKeyPre.xml");

            if (!File.Exists(in_filePathName))
            {
              errorMessage = "file \"" + in_filePathName + "\" not found";
            }
            else
            {
              filePathName = in_filePathName;
            }
          }

          return filePathName;
        }
                
        /// <summary>
        /// The first command-line argument is the password and further arguments are ignored. The
        /// returned value is the ExitCode as an int, e.g. 1 when no password was given and 3 when
        /// the file is missing.
        /// </summary>
        static int Main(string[] args)
        {
            ExitCode exitCode = ExitCode.Success;

            string userPassword = args.Length > 0 ? args[0] : "";

            Console.WriteLine("  ");
            Console.WriteLine("pwKeyPre started ...");

            if (userPassword == "")
            {
                Console.WriteLine("=======================================");
                Console.WriteLine("Usage: pwKeyPre.exe \"password\"");
                Console.WriteLine("=======================================");
                Console.WriteLine("ERROR: expected a password - but did NOT found one");
                exitCode = ExitCode.EmptyPasssword;
            }
            else
            {
                string errorMessage = "";
                string pwKeyFilePathName = GetXMLPathFileName(ref errorMessage);
                if (pwKeyFilePathName == "")
                {
                    Console.WriteLine("ERROR: " + errorMessage);
                    exitCode = ExitCode.InvalidFilename;
                }
                else if (!File.Exists(pwKeyFilePathName))
                {
                    Console.WriteLine("ERROR: XML file \"" + pwKeyFilePathName + "\" NOT found");
                    exitCode = ExitCode.InvalidFilename;
                }
                else
                {
                    Program prg = new Program();
                    // exitCode is passed by ref so that ConvertpwFile's stage result becomes the
                    // process exit code; its bool return is not needed here.
                    prg.ConvertpwFile(userPassword, pwKeyFilePathName, ref exitCode );
                }
            }

            Console.WriteLine("pwKeyPre done.");
            Console.WriteLine("  ");

            return (int)exitCode;
        }
    }
}
