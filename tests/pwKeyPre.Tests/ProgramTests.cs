/*
 * Runs the program's entry point in-process against a fixture XML copied next to the test
 * binaries, then checks its exit codes, console output and the file it leaves behind. Run swaps
 * the console writer around each call, so Output holds only the latest run's text. The last test
 * calls the pwEncrypt class directly to check each mode's round trip and how mode strings are
 * parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace pwKeyPre.Tests
{
    // one class: every test writes the same pwKeyPre.xml beside the program
    public class ProgramTests
    {
        const string Password = "test1234";
        static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pwKeyPre.xml");
        static readonly byte[] Fixture = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pwKeyPre.xml"));
        /// <summary>
        /// Replaced on every Run, so it must be read before the next call.
        /// </summary>
        static StringWriter Output;

        static int Run(params string[] args)
        {
            Output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(Output);
            try
            {
                // Main gets the argument array as its single parameter, and the cast assumes it
                // returns an int exit code.
                return (int)typeof(pwEncrypt).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // This restores the real console even when Main throws, so later writes don't land
                // in a discarded writer.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Convert_RightPassword_WritesNewFormatOnce()
        {
            // Resets the file, because another test may have converted, corrupted or deleted it.
            File.WriteAllBytes(FilePath, Fixture);
            Assert.Equal(0, Run(Password));

            XDocument doc = XDocument.Load(FilePath);
            XElement[] keys = doc.Root.Elements("key").ToArray();
            Assert.Equal(new[] { "mail account", "plain key" }, keys.Select(k => (string)k.Element("name")));
            Assert.Equal("https://mail.example.org", (string)keys[0].Element("url"));
            Assert.Equal("alice", (string)keys[0].Element("user"));
            Assert.Equal("s3cret!", (string)keys[0].Element("pw"));
            Assert.Equal("old note", (string)keys[0].Element("note"));
            Assert.Equal("bob@example.org", (string)keys[1].Element("email"));
            // The conversion must move every attribute into child elements, leaving no attributes
            // anywhere.
            Assert.Empty(doc.Descendants().Attributes());
            Assert.Equal("NONE", (string)doc.Root.Element("settings").Element("pw"));
            Assert.Null(doc.Root.Element("settings").Element("ps"));

            // A second run must recognise the new format and leave the bytes identical.
            byte[] converted = File.ReadAllBytes(FilePath);
            Assert.Equal(0, Run(Password));
            Assert.Contains("already the new format", Output.ToString());
            Assert.Equal(converted, File.ReadAllBytes(FilePath));
        }

        [Fact]
        public void Refuse_MissingOrWrongInput_ExitCodes()
        {
            File.WriteAllBytes(FilePath, Fixture);
            // Exit 1 is for no arguments and exit 2 for a wrong password, and a rejected password
            // must not touch the file.
            Assert.Equal(1, Run());
            Assert.Equal(2, Run("wrong-password"));
            Assert.Equal(Fixture, File.ReadAllBytes(FilePath));
            // A prefix of the real password is still rejected.
            Assert.Equal(2, Run("tes"));

            File.WriteAllText(FilePath, "not xml");
            // Exit 4 is for unparsable XML and exit 3 for a missing file.
            Assert.Equal(4, Run(Password));

            File.Delete(FilePath);
            Assert.Equal(3, Run(Password));
        }

        [Fact]
        public void Convert_CorruptNameOrValueBeforeValidOnes_FailsWithoutWriting()
        {
            // On the first pass the first key's name attribute is corrupted, and on the second its
            // url element. The '*' is not a Base64 character, so decoding fails.
            for (int i = 0; i < 2; i++)
            {
                XDocument doc = XDocument.Parse(Encoding.UTF8.GetString(Fixture));
                XElement key = doc.Root.Element("key");
                if (i == 0)
                    key.Attribute("name").Value = "not*base64";
                else
                    key.Element("url").Value = "not*base64";
                byte[] corrupt = Encoding.UTF8.GetBytes(doc.ToString());
                File.WriteAllBytes(FilePath, corrupt);

                Assert.Equal(5, Run(Password));
                // Exit 5, and no partial write.
                Assert.Equal(corrupt, File.ReadAllBytes(FilePath));
            }
        }

        [Fact]
        public void PwEncrypt_EncryptDecryptByMode()
        {
            const string text = "some text";
            string errorMessage = "";
            pwEncrypt pwe = new pwEncrypt();
            pwe.userPw = Password;
            foreach (pwEncrypt.encryptMode mode in new[] { pwEncrypt.encryptMode.AES, pwEncrypt.encryptMode.BASE64, pwEncrypt.encryptMode.NONE })
            {
                string encrypted = pwe.EncryptText(mode, text, ref errorMessage);
                // Only NONE may return the text unchanged; AES and BASE64 must alter it.
                Assert.Equal(mode == pwEncrypt.encryptMode.NONE, encrypted == text);
                Assert.Equal(text, pwe.DecryptText(mode, encrypted, ref errorMessage));
                Assert.Equal("", errorMessage);
            }

            string aes = pwe.EncryptText(pwEncrypt.encryptMode.AES, text, ref errorMessage);
            pwe.userPw = "other-password";
            // Decrypting with another password must not yield the original text.
            Assert.NotEqual(text, pwe.DecryptText(pwEncrypt.encryptMode.AES, aes, ref errorMessage));

            Assert.Equal(pwEncrypt.encryptMode.AES, pwEncrypt.string_to_encryptMode("1"));
            Assert.Equal(pwEncrypt.encryptMode.BASE64, pwEncrypt.string_to_encryptMode("2"));
            Assert.Equal(pwEncrypt.encryptMode.NONE, pwEncrypt.string_to_encryptMode("3"));
            // Any string other than "1", "2" or "3" falls back to NONE.
            Assert.Equal(pwEncrypt.encryptMode.NONE, pwEncrypt.string_to_encryptMode("x"));
        }
    }
}
