/*
 * Converts loosely typed values, such as database fields, into typed C# values with fixed defaults
 * for null and DBNull, and turns those defaults back into DBNull for command parameters. It also
 * holds a passphrase-based Rijndael CBC cipher: Encrypt produces Base64 with each '+' swapped for
 * a marker string, and Decrypt swaps it back before decoding. GetServerDateTime decrypts the
 * connection string from app settings with that same Decrypt, stores it in the shared static
 * _ConnString, and then queries the database clock. Both cipher methods return an empty string on
 * any exception.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;

namespace VelbeNia
{
    public sealed class CommonBL
    {

        /// <summary>
        /// Static and public, so every instance shares it; each GetServerDateTime call overwrites
        /// it with the newly decrypted connection string.
        /// </summary>
        public static string _ConnString = string.Empty;

        public CommonBL() { }


        ~CommonBL() { }


        /// <summary>
        /// Null or DBNull gives Guid.Empty; any other value is unboxed, so it must already be a
        /// Guid, and a string such as a GUID text throws InvalidCastException.
        /// </summary>
        public static Guid GetGuid(object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return Guid.Empty;
            }
            else
            {
                return (Guid)o;
            }
        }
        /// <summary>
        /// Returns an empty array rather than null, so callers can read Length without a null
        /// check; a non-null value must already be a byte[].
        /// </summary>
        public static byte[] GetBytes(object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return new byte[0];
            }
            else
            {
                return (byte[])o;
            }
        }

        /// <summary>
        /// Going through GetString turns null and DBNull into "", which falls to false; only "true"
        /// in any casing or exactly "1" give true, so "Y", "yes" or " 1" return false.
        /// </summary>
        public static bool GetBool(object o)
        {
            string strTemp = string.Empty;

            strTemp = GetString(o);

            switch (strTemp.ToLower())
            {
                case "true":
                    return true;
                case "1":
                    return true;
                default:
                    return false;

            }


        }

        public static string GetString(object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return string.Empty;
            }
            else
            {
                return o.ToString();
            }
        }

        /// <summary>
        /// Unlike GetInt, an empty string is not caught here, so "" reaches Convert.ToInt64 and
        /// throws FormatException.
        /// </summary>
        public static long GetLong(object o)
        {
            if (o == null || o.Equals(DBNull.Value))
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(o);
            }
        }

        /// <summary>
        /// The "" check runs before conversion, so an empty text field gives 0; Convert.ToInt32
        /// parses strings, rounds doubles to the nearest even number (2.5 gives 2, 3.5 gives 4) and
        /// throws OverflowException outside the Int32 range.
        /// </summary>
        public static int GetInt(object o)
        {
            if (o == null || o.Equals(DBNull.Value) || o.Equals(""))
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// The default is zero ticks (DateTime.MinValue), the same value GetDateString and
        /// GetParamValue(DateTime) treat as "no date", so a null column round-trips back to DBNull.
        /// </summary>
        public static DateTime GetDateTime(object o)
        {
            if (o == null || o.Equals(DBNull.Value) || o.Equals(""))
            {
                return new DateTime(0);
            }
            else
            {
                return Convert.ToDateTime(o);
            }
        }

        /// <summary>
        /// Values outside -32768..32767 make Convert.ToInt16 throw OverflowException.
        /// </summary>
        public static Int16 GetShort(object o)
        {
            if (o == null || o.Equals(DBNull.Value) || o.Equals(""))
            {
                return 0;
            }
            else
            {
                return Convert.ToInt16(o);
            }
        }

        public static string YorN(bool pValue)
        {
            if (pValue == false)
            {
                return "N";
            }
            else
            {
                return "Y";
            }
        }

        public static int OneorZero(bool pValue)
        {
            if (pValue == false)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Same null, DBNull and empty-string handling as GetInt, but returns a decimal.
        /// </summary>
        public static decimal GetDecimal(object o)
        {
            if (o == null || o.Equals(DBNull.Value) || o.Equals(String.Empty))
            {
                return 0;
            }
            else
            {
                return Convert.ToDecimal(o);
            }
        }

        /// <summary>
        /// A zero-tick date, as GetDateTime returns for a missing value, prints as an empty string
        /// instead of the minimum date.
        /// </summary>
        public static string GetDateString(DateTime pDateTime, string pDateFormat)
        {
            if (pDateTime.Equals(new DateTime(0)))
            {
                return string.Empty;
            }
            else
            {
                return pDateTime.ToString(pDateFormat);
            }
        }



        /// <summary>
        /// Each GetParamValue overload maps its type's default to DBNull.Value so a SQL parameter
        /// receives NULL; as a result a genuine zero or empty value can't be passed through these
        /// overloads.
        /// </summary>
        public static object GetParamValue(DateTime dt)
        {
            if (dt.Equals(new DateTime(0)))
            {
                return DBNull.Value;
            }
            else
            {
                return dt;
            }
        }

        /// <summary>
        /// A null string throws NullReferenceException at Length; only "" maps to DBNull.
        /// </summary>
        public static object GetParamValue(string s)
        {
            if (s.Length == 0)
            {
                return DBNull.Value;
            }
            else
            {
                return s;
            }
        }

        public static object GetParamValue(int i)
        {
            if (i == 0)
            {
                return DBNull.Value;
            }
            else
            {
                return i;
            }
        }

        public static object GetParamValue(long l)
        {
            if (l == 0)
            {
                return DBNull.Value;
            }
            else
            {
                return l;
            }
        }

        public static object GetParamValue(decimal d)
        {
            if (d == 0)
            {
                return DBNull.Value;
            }
            else
            {
                return d;
            }
        }

        /// <summary>
        /// Negative zero also compares equal to 0 here and becomes DBNull.
        /// </summary>
        public static object GetParamValue(double d)
        {
            if (d == 0)
            {
                return DBNull.Value;
            }
            else
            {
                return d;
            }
        }


        /// <summary>
        /// All three arguments are trimmed first; for example Replace(" a+b ", "+", "~`~`~") gives
        /// "a~`~`~b". String.Replace throws when the trimmed search string is empty.
        /// </summary>
        public static string Replace(string pOriginalString,string pSearchString,string pReplaceString)
        {
            return pOriginalString.Trim().Replace(pSearchString.Trim(),pReplaceString.Trim()); 
        }

        # region encrypt
        /// <summary>
        /// Derives a 32-byte key from the Passphrase setting, encrypts the UTF-8 text with Rijndael
        /// in CBC mode, Base64-encodes the result and swaps '+' for a marker; any exception yields
        /// "". Since even empty input encrypts to one padded block, an empty result marks a
        /// failure.
        /// </summary>
        public static string Encrypt(string pTextToEncrypt)
		{
			string passphrase				= string.Empty;
            string saltvalue				= string.Empty;
            string hash_algorithm		       = string.Empty;
            string initialvector			   = string.Empty;
			string strReturn                   = string.Empty;
			int password_iterations  	= 0;
			int keysize		= 0;

			byte[]						initialvector_bytes;
			byte[]						saltvalue_bytes;
			byte[]						texttoencrypt_bytes;
			byte[]						key_bytes;
			byte[]						encrypted_bytes;
			PasswordDeriveBytes			objpasswordderivebytes			= null;
			RijndaelManaged objrijndaelmanaged		= null;
			ICryptoTransform			objcryptotransform					= null;
			CryptoStream				objcryptostream				= null;
			MemoryStream				objmemorystream				= null;

				try
				{
                    // Decrypt reads the same setting and uses the same salt, hash, iteration
                    // count, IV and key size; any difference breaks the round trip.
                    passphrase              = ConfigurationSettings.AppSettings["Passphrase"];
                    saltvalue               = "YOUR_SALT";
                    hash_algorithm          = "SHA1";
                    password_iterations = 27;
                    initialvector = "YOUR_IV_16_CHARS";
                    // 256 bits gives GetBytes(256/8) = 32 key bytes below.
                    keysize = 256;


					// Rijndael's default 128-bit block needs a 16-byte IV; an IV of any other
					// length makes CreateEncryptor throw, which the catch turns into "".
					initialvector_bytes=System.Text.Encoding.ASCII.GetBytes(initialvector);
					saltvalue_bytes=System.Text.Encoding.ASCII.GetBytes(saltvalue);
					// UTF-8 keeps non-ASCII text intact, and Decrypt decodes with UTF-8 to match.
					texttoencrypt_bytes=System.Text.Encoding.UTF8.GetBytes(pTextToEncrypt);

					objpasswordderivebytes=new PasswordDeriveBytes(passphrase, saltvalue_bytes, hash_algorithm, password_iterations);
					key_bytes=objpasswordderivebytes.GetBytes(keysize/8);

					objrijndaelmanaged=new RijndaelManaged();
					// Padding stays at the default PKCS7, so output length rounds up to the next
					// 16 bytes.
					objrijndaelmanaged.Mode=CipherMode.CBC;
                   

					objcryptotransform=objrijndaelmanaged.CreateEncryptor(key_bytes, initialvector_bytes);

                    objmemorystream = new MemoryStream();
                    objcryptostream = new CryptoStream(objmemorystream, objcryptotransform, CryptoStreamMode.Write);

					objcryptostream.Write(texttoencrypt_bytes, 0, texttoencrypt_bytes.Length);

					// Writes the padded final block; without it the last block is missing and
					// Decrypt fails. For example, 5 input bytes become 16 cipher bytes, then 24
					// Base64 characters.
					objcryptostream.FlushFinalBlock();

					encrypted_bytes=objmemorystream.ToArray();

					objmemorystream.Close();
					objmemorystream=null;

					objcryptostream.Close();
					objcryptostream=null;

					strReturn = System.Convert.ToBase64String(encrypted_bytes);

					// Base64 output never contains spaces, so the trims are no-ops; only '+' is
					// swapped, while '/' and '=' stay as they are.
					return CommonBL.Replace(strReturn.Trim(),"+","~`~`~");

				}
				catch(Exception)
				{
                    return string.Empty;
				}
				finally
				{
					// Streams closed in the try block were set to null there, so these checks
					// close them only when an exception cut the try short.
					if (objpasswordderivebytes != null)
					{
						objpasswordderivebytes=null;
					}

					if (objrijndaelmanaged != null)
					{
						objrijndaelmanaged=null;
					}

					if (objcryptotransform != null)
					{
						objcryptotransform=null;
					}

					if (objcryptostream != null)
					{
						objcryptostream.Close();
						objcryptostream=null;
					}

					if (objmemorystream != null)
					{
						objmemorystream.Close();
						objmemorystream=null;
					}

				}
		}

        #endregion
        #region decrypt
        /// <summary>
        /// Undoes Encrypt step by step in reverse order; a wrong passphrase, invalid Base64 or bad
        /// padding all end in the catch and return "".
        /// </summary>
        public static string Decrypt(string pTextToDecrypt)
		{
            string          passphrase              =   string.Empty;
            string          saltvalue               =   string.Empty;
            string          hash_algorithm          =   string.Empty;
            string          initialvector           =   string.Empty;
            string          strReturn               =   string.Empty;

			int				password_iterations  	= 0;
			int				keysize					= 0;
			int				bytecount				= 0;
			
			byte[]						initialvector_bytes;
			byte[]						saltvalue_bytes;
			byte[]						key_bytes;
			byte[]						decrypted_bytes;
			byte[]						bytes_to_decrypt;

			PasswordDeriveBytes			objpasswordderivebytes			= null;
			RijndaelManaged				objrijndaelmanaged				= null;
			ICryptoTransform			objcryptotransform					= null;
			CryptoStream				objcryptostream				= null;
			MemoryStream				objmemorystream				= null;

			try
			{
				// The marker must become '+' again before FromBase64String, because '~' and '`'
				// are not Base64 characters and would raise FormatException.
				pTextToDecrypt    =    CommonBL.Replace(pTextToDecrypt.Trim(),"~`~`~","+");

                passphrase              = ConfigurationSettings.AppSettings["Passphrase"];
                saltvalue               = "YOUR_SALT";
                hash_algorithm          = "SHA1";
                password_iterations = 27;
                initialvector = "YOUR_IV_16_CHARS";
                keysize = 256;

				initialvector_bytes=System.Text.Encoding.ASCII.GetBytes(initialvector);
				saltvalue_bytes=System.Text.Encoding.ASCII.GetBytes(saltvalue);
        
				bytes_to_decrypt=Convert.FromBase64String(pTextToDecrypt);
				objpasswordderivebytes=new PasswordDeriveBytes(passphrase, saltvalue_bytes, hash_algorithm, password_iterations);
				key_bytes=objpasswordderivebytes.GetBytes(keysize/8);

				objrijndaelmanaged=new RijndaelManaged();
				objrijndaelmanaged.Mode=CipherMode.CBC;

				objcryptotransform=objrijndaelmanaged.CreateDecryptor(key_bytes, initialvector_bytes);
				objmemorystream=new MemoryStream(bytes_to_decrypt);

				objcryptostream=new CryptoStream(objmemorystream,objcryptotransform,CryptoStreamMode.Read);
				// PKCS7 padding adds 1 to 16 bytes, so the cipher length is always enough to hold
				// the plaintext.
				decrypted_bytes=new byte[bytes_to_decrypt.Length];

				// bytecount holds the real plaintext length, and the decode below uses only that
				// many bytes, not the unused tail of the buffer.
				bytecount=objcryptostream.Read(decrypted_bytes,0,decrypted_bytes.Length);
				objmemorystream.Close();
				objmemorystream=null;
				objcryptostream.Close();
				objcryptostream=null;

				strReturn=System.Text.Encoding.UTF8.GetString(decrypted_bytes,0,bytecount);
				return strReturn;

			}
			catch(Exception)
			{
				// the stream failed in Read: closing it in finally would run its final block again and throw
				objcryptostream=null;

                return string.Empty;
			}
			finally
			{
				if (objpasswordderivebytes != null)
				{
					objpasswordderivebytes=null;
				}

				if (objrijndaelmanaged != null)
				{
					objrijndaelmanaged=null;
				}

				if (objcryptotransform != null)
				{
					objcryptotransform=null;
				}

				if (objcryptostream != null)
				{
					objcryptostream.Close();
					objcryptostream=null;
				}

				if (objmemorystream != null)
				{
					objmemorystream.Close();
					objmemorystream=null;
				}
			}
		}
		/// <summary>
		/// FullName includes the name, version, culture and public key token, not just the version.
		/// </summary>
		public string AssemblyVersion()
		{
			System.Reflection.Assembly objAssm=null;
			objAssm=System.Reflection.Assembly.GetExecutingAssembly();
			return objAssm.FullName;
		}
        #endregion
        public string GetServerDateTime()
        {
            string cDtTime          = string.Empty;

            // A missing ConnectionString setting throws NullReferenceException at ToString; a
            // failed decrypt leaves an empty connection string, which makes Open throw.
            _ConnString = CommonBL.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection Cn = new SqlConnection(_ConnString );
            SqlCommand cm = new SqlCommand("Select GetDate()", Cn);

            // Open sits outside the try, so a failed open skips Close; there is then no open
            // connection to close.
            Cn.Open();
            try
            {
                // GETDATE() returns the server's local time, converted to text with this process's
                // current culture.
                cDtTime = cm.ExecuteScalar().ToString(); 
            }
            finally
            {
                Cn.Close();
            }
           
            return cDtTime;
        }
    }
}
