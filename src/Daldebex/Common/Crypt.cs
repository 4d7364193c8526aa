using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Daldebex.Common
{
    /// <summary>
    /// File hashes for the tamper check, and the signature check of registration keys.
    /// </summary>
    public class Crypt
    {
        /// <summary>
        /// The public half of the key that signs registration keys. Its private half is kept
        /// nowhere in this project.
        /// </summary>
        private const string PUBLIC_KEY = "<RSAKeyValue><Modulus>2AD6XXkaEgOqXOApeA3Ccno71VxY/sMvu6+1qTj7aPoRtsXP2/5C8I7Lj0fr0pCk0zVaO1UPmF+scESTWINSGRrBls3BAiepe1pHd5ChvcIUZ/PnQRcOTe2vwI6bODFiZD9ygFGfWn0iOBmAue4PSwqq3VULC5p0eUnK3IWMZ0LuG9J+UgvdFuKjarWflfVt4aW5sRtI9uONDRgxGsaY8VDfXdhF5HPCwIJ8Sch6HScLr36wM8Nl8krOz5zuGn/Y/FuobArQhtT7lnmQgS3X7xnP/tHW0n4hpdwCxJErRMxn6Xce+qB6B8HOVDggGXpxvDB+QfOIaL/vCrSUlxCRgw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The Base64 of the SHA-1 of the file's bytes.
        /// </summary>
        public String hashFile(String path)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
            }
        }

        /// <summary>
        /// data is Base64, and signature the Base64 of its RSA SHA-1 signature. Returns the text
        /// that data carries, and throws when the signature does not verify.
        /// </summary>
        public String extract(String signature, String data)
        {
            byte[] bytes = Convert.FromBase64String(data.Trim());
            byte[] sig = Convert.FromBase64String(signature.Trim());
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PUBLIC_KEY);
                if (!rsa.VerifyData(bytes, "SHA1", sig))
                {
                    throw new CryptographicException("The registration key's signature is not valid");
                }
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
