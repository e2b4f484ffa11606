/*
 * Encrypts the first command-line argument with EncryptDecrypt and decrypts it back, then prints
 * CommonBL's encryption of the same text and the server time CommonBL reports.
 */
using System;
using VelbeNia;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            EncryptDecrypt layered = new EncryptDecrypt();
            // Running with no argument throws IndexOutOfRangeException here.
            string encrypted = layered.Encrypt(args[0]);
            Console.WriteLine("EncryptDecrypt.Encrypt:  " + encrypted);
            Console.WriteLine("EncryptDecrypt.Decrypt:  " + layered.Decrypt(encrypted));
            Console.WriteLine("CommonBL.Encrypt:        " + CommonBL.Encrypt(args[0]));
            Console.WriteLine("Server date and time:    " + new CommonBL().GetServerDateTime());
        }
    }
}
