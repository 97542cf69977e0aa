// Stand-in for the Blowfish helper of the UAManagement library (UAManagement.Helpers): Blowfish (ECB, blocks padded
// with zero bytes) from BouncyCastle, text as hex. The key is the string the caller gives.
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace UAManagement.Helpers
{
    public class Blowfish
    {
        private readonly byte[] _Key;

        public Blowfish(string key)
        {
            _Key = Encoding.UTF8.GetBytes(key);
        }

        /// <summary>Kuerzel and text, Blowfish-encrypted (ECB, zero padded), as upper-case hex.</summary>
        public string EncryptStr(string kuerzel, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes((kuerzel ?? "") + (text ?? ""));
            var engine = new BlowfishEngine();
            engine.Init(true, new KeyParameter(_Key));
            byte[] data = new byte[(plain.Length / 8 + 1) * 8];
            Array.Copy(plain, data, plain.Length);
            byte[] cipher = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 8)
                engine.ProcessBlock(data, i, cipher, i);
            return BitConverter.ToString(cipher).Replace("-", "");
        }

        /// <summary>The text of the hex-coded cipher text.</summary>
        public string Decrypt(string hex)
        {
            var engine = new BlowfishEngine();
            engine.Init(false, new KeyParameter(_Key));
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            byte[] plain = new byte[data.Length];
            for (int i = 0; i < data.Length; i += engine.GetBlockSize())
                engine.ProcessBlock(data, i, plain, i);
            return Encoding.UTF8.GetString(plain).TrimEnd('\0');
        }
    }
}
