/*
 * Formats an assembly's public key token as lowercase hex, two digits per byte, and defaults to
 * the assembly that contains this class. For example, bytes 0x0A and 0xFF give "0aff", and a token
 * with no bytes gives an empty string.
 */
using System.Reflection;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public static class PublicKeyTokenFinder
    {
        public static string GetAssemblyPublicKeyToken(Assembly assembly = null)
        {
            if (assembly == null)
                assembly = Assembly.GetExecutingAssembly();

            byte[] key = assembly.GetName().GetPublicKeyToken();
            string publicKeyToken = string.Empty;
            for (int i = 0; i < key.Length; i++)
                publicKeyToken += string.Format("{0:x2}", key[i]);

            return publicKeyToken;
        }
    }
}
