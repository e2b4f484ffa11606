using System;
using System.Security.Cryptography;
using SqlServerStandIn;
using VelbeNia;
using Xunit;

namespace VelbeNia.Tests
{
    public class VelbeNiaTests
    {
        [Fact]
        public void EncryptDecryptGivesTheTextBack()
        {
            EncryptDecrypt layered = new EncryptDecrypt();
            // The second text is long and holds non-ASCII letters, so the round trip must keep
            // every character and not just short ASCII input.
            foreach (string text in new[] { "secret", new string('x', 500) + " Grüße, naïve café, Ελληνικά" })
            {
                string encrypted = layered.Encrypt(text);
                Assert.NotEqual(text, encrypted);
                Assert.Equal(text, layered.Decrypt(encrypted));
            }
            // Unlike CommonBL.Decrypt, which gives an empty string, EncryptDecrypt.Decrypt must
            // throw on text it never produced.
            Assert.Throws<FormatException>(() => layered.Decrypt("never encrypted"));
        }

        [Fact]
        public void CryptorEngineGivesBase64AndTheTextBackAndRefusesTheUnhashedKey()
        {
            string encrypted = CryptorEngine.Encrypt("secret", true);
            // A fixed expected value means that encryption is deterministic: the same text and
            // flag give the same output on every call.
            Assert.Equal("bonumEg107A=", encrypted);
            Assert.Equal("secret", CryptorEngine.Decrypt(encrypted, true));
            // ThrowsAny also accepts subclasses of CryptographicException, so any of them
            // satisfies this check.
            Assert.ThrowsAny<CryptographicException>(() => CryptorEngine.Encrypt("secret", false));
        }

        [Fact]
        public void CommonBLEncryptHidesPlusAndDecryptTurnsItBack()
        {
            string encrypted = CommonBL.Encrypt("text c");
            Assert.Equal("3EJnO4hGsAHHs4UR2~`~`~dj0g==", encrypted);
            Assert.Equal("text c", CommonBL.Decrypt(encrypted));
            // The first input has a character outside Base64 and the second only Base64 letters
            // and spaces, so bad input of either kind must give an empty string rather than throw.
            Assert.Equal(string.Empty, CommonBL.Decrypt("not its output!"));
            Assert.Equal(string.Empty, CommonBL.Decrypt("not its output"));
        }

        [Fact]
        public void DatabaseValuesGiveTheirEmptyValueOrConvert()
        {
            foreach (object empty in new object[] { null, DBNull.Value })
            {
                Assert.Equal(Guid.Empty, CommonBL.GetGuid(empty));
                Assert.Empty(CommonBL.GetBytes(empty));
                Assert.False(CommonBL.GetBool(empty));
                Assert.Equal(string.Empty, CommonBL.GetString(empty));
                Assert.Equal(0L, CommonBL.GetLong(empty));
            }
            // The empty string counts as empty only for these four getters. For all getters, both
            // null and DBNull give the type's default value.
            foreach (object empty in new object[] { null, DBNull.Value, "" })
            {
                Assert.Equal(0, CommonBL.GetInt(empty));
                // new DateTime(0) is the empty date, the same value that GetParamValue turns into
                // DBNull and that GetDateString prints as an empty string.
                Assert.Equal(new DateTime(0), CommonBL.GetDateTime(empty));
                Assert.Equal((short)0, CommonBL.GetShort(empty));
                Assert.Equal(0m, CommonBL.GetDecimal(empty));
            }
            Guid guid = Guid.NewGuid();
            Assert.Equal(guid, CommonBL.GetGuid(guid));
            Assert.Equal(new byte[] { 1, 2 }, CommonBL.GetBytes(new byte[] { 1, 2 }));
            Assert.Equal("7", CommonBL.GetString(7));
            Assert.Equal(5000000000L, CommonBL.GetLong("5000000000"));
            Assert.Equal(42, CommonBL.GetInt("42"));
            Assert.Equal(new DateTime(2020, 5, 6), CommonBL.GetDateTime(new DateTime(2020, 5, 6)));
            // The getters also convert boxed numbers of other types, such as a long to a short or
            // a double to a decimal, and not only strings.
            Assert.Equal((short)-3, CommonBL.GetShort(-3L));
            Assert.Equal(2.5m, CommonBL.GetDecimal(2.5));
            Assert.True(CommonBL.GetBool("TrUe"));
            Assert.True(CommonBL.GetBool(1));
            // GetBool ignores letter case for "true" and accepts 1, but any other word such as
            // "yes" gives false.
            Assert.False(CommonBL.GetBool("yes"));
        }

        [Fact]
        public void ParamValuesGiveDBNullForTheirEmptyValue()
        {
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(new DateTime(0)));
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(""));
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(0));
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(0L));
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(0m));
            Assert.Equal(DBNull.Value, CommonBL.GetParamValue(0d));
            Assert.Equal(new DateTime(2020, 5, 6), CommonBL.GetParamValue(new DateTime(2020, 5, 6)));
            Assert.Equal("a", CommonBL.GetParamValue("a"));
            // Assert.Equal compares the boxed values with Equals, so 3L against a boxed int would
            // fail; non-empty values must therefore come back with their own type as well as their
            // value.
            Assert.Equal(3, CommonBL.GetParamValue(3));
            Assert.Equal(3L, CommonBL.GetParamValue(3L));
            Assert.Equal(3m, CommonBL.GetParamValue(3m));
            Assert.Equal(3d, CommonBL.GetParamValue(3d));
        }

        [Fact]
        public void FormattingHelpers()
        {
            Assert.Equal("Y", CommonBL.YorN(true));
            Assert.Equal("N", CommonBL.YorN(false));
            Assert.Equal(1, CommonBL.OneorZero(true));
            Assert.Equal(0, CommonBL.OneorZero(false));
            Assert.Equal(string.Empty, CommonBL.GetDateString(new DateTime(0), "yyyy-MM-dd"));
            Assert.Equal("2020-05-06", CommonBL.GetDateString(new DateTime(2020, 5, 6), "yyyy-MM-dd"));
            Assert.Equal("a -b- c", CommonBL.Replace("  a b c ", " b ", "-b- "));
        }

        [Fact]
        public void AssemblyVersionNamesTheLibrary()
        {
            // The expected value is the assembly's full display name, not only its version number.
            Assert.Equal(typeof(CommonBL).Assembly.FullName, new CommonBL().AssemblyVersion());
        }

        [Fact]
        public void GetServerDateTimeAsksTheServer()
        {
            TdsServer server = new TdsServer(11433);
            server.Start();
            try
            {
                DateTime serverTime = DateTime.Parse(new CommonBL().GetServerDateTime());
                Assert.InRange(serverTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion fails, so a later run
                // can listen on it again.
                server.Stop();
            }
        }
    }
}
