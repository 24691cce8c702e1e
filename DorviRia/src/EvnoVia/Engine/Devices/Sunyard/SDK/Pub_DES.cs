using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    class Pub_DES
    {
        /// <summary>
        /// DES in ECB mode over inputLength bytes (whole 8-byte blocks); mode 'E' enciphers, 'D'
        /// deciphers. An 8-byte key is single DES, 16 or 24 bytes triple DES (EDE). BouncyCastle
        /// is used because the framework refuses weak keys such as all FF.
        /// </summary>
        internal static void PubCrypt_DESECB(byte[] output, byte[] input, int inputLength, byte[] key, int keyLength, char mode)
        {
            IBlockCipher cipher = keyLength == 8 ? new DesEngine() : new DesEdeEngine();
            byte[] keyBytes = new byte[keyLength];
            Array.Copy(key, keyBytes, keyLength);
            cipher.Init(mode == 'E', new KeyParameter(keyBytes));

            for (int offset = 0; offset < inputLength; offset += 8)
            {
                cipher.ProcessBlock(input, offset, output, offset);
            }
        }
    }
}
