using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Blowfish (ECB) over BouncyCastle's BlowfishEngine, used for the challenge answer of 016.
    /// </summary>
    public class BlowFish
    {
        private readonly byte[] m_Key;

        public BlowFish(byte[] key)
        {
            m_Key = key;
        }

        /// <summary>
        /// Chiffre chaque bloc de 8 octets (la longueur doit en être un multiple)
        /// </summary>
        public byte[] Encrypt_ECB(byte[] data)
        {
            BlowfishEngine engine = new BlowfishEngine();
            engine.Init(true, new KeyParameter(m_Key));
            byte[] result = new byte[data.Length];
            for (int i = 0; i + engine.GetBlockSize() <= data.Length; i += engine.GetBlockSize())
            {
                engine.ProcessBlock(data, i, result, i);
            }
            return result;
        }
    }
}
