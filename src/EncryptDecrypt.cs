/*
 * Layers the two ciphers four times: CommonBL, then CryptorEngine with hashing, then CommonBL
 * again, then CryptorEngine again; Decrypt peels the layers off in reverse order.
 */
using System;

namespace VelbeNia
{
   
    public class EncryptDecrypt 
    {
        public string Encrypt(string strInput)
        {
            try
            {
                String outstr = String.Empty;
                // If a CommonBL layer fails it returns "", and the outer layer then encrypts that
                // empty string instead of raising an error.
                outstr = CryptorEngine.Encrypt(CommonBL.Encrypt(CryptorEngine.Encrypt(CommonBL.Encrypt(strInput), true)), true);
                return outstr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string Decrypt(string strInput)
        {
            try
            {
                String outstr = String.Empty;
                // The nesting mirrors Encrypt exactly: the outermost CryptorEngine layer is
                // removed first.
                outstr = CommonBL.Decrypt(CryptorEngine.Decrypt(CommonBL.Decrypt(CryptorEngine.Decrypt(strInput, true)), true));
                return outstr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
