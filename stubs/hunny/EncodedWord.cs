// Stand-in for Hunny's MIME library (Hunny.Mime.EncodedWord, Hunny.Base.ByteString),
// which no package registry serves. Only the members WgsCvt calls; Assemble() does the
// real RFC 2047 'Q' encoding, as one encoded word that is never folded.
using System.Text;

namespace Hunny.Base
{
    public class ByteString
    {
        private readonly byte[] bytes;

        public ByteString(string text, string charset)
        {
            bytes = Encoding.GetEncoding(charset).GetBytes(text);
        }

        internal byte[] GetBytes()
        {
            return bytes;
        }
    }
}

namespace Hunny.Mime
{
    using Hunny.Base;

    public class EncodedWord
    {
        private string word = string.Empty;

        public string Charset { get; set; }

        public ByteString DecodedText { get; set; }

        public char EncodingType { get; set; }

        public void Assemble()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("=?{0}?{1}?", Charset, EncodingType);
            foreach (byte b in DecodedText.GetBytes())
            {
                if (b == ' ')
                {
                    sb.Append('_');
                }
                else if (b <= 0x20 || b >= 0x7f || b == '=' || b == '?' || b == '_')
                {
                    sb.AppendFormat("={0:X2}", b);
                }
                else
                {
                    sb.Append((char)b);
                }
            }
            sb.Append("?=");
            word = sb.ToString();
        }

        public override string ToString()
        {
            return word;
        }
    }
}
