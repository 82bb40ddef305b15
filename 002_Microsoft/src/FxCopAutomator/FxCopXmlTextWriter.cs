/*
 * Extends XmlTextWriter so that carriage returns and line feeds in text are written as character
 * references rather than raw characters, which XML line-end normalization would otherwise turn
 * into plain line feeds when the file is read back. Escaping is on from every constructor and can
 * be switched off through EscapeNewLines. Close reaches the base writer only when the writer
 * opened the file itself from a path.
 */
namespace FxCopAutomator
{
    using System;
    using System.IO;
    using System.Text;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;
    using System.Xml.XPath;

    internal sealed class FxCopXmlTextWriter : XmlTextWriter
    {
        private bool m_escapeNewLines;
        private bool m_ownStream;
        private static char[] s_extraEscapeChars = new char[] { '\r', '\n' };

        public FxCopXmlTextWriter(TextWriter writer)
            : base(writer)
        {
            this.m_escapeNewLines = true;
        }

        public FxCopXmlTextWriter(Stream stream, Encoding encoding)
            : base(stream, encoding)
        {
            this.m_escapeNewLines = true;
        }

        public FxCopXmlTextWriter(string fileName, Encoding encoding)
            : base(fileName, encoding)
        {
            this.m_escapeNewLines = true;
            this.m_ownStream = true;
        }

        public override void Close()
        {
            if (this.m_ownStream)
            {
                base.Close();
            }
        }

        private static bool IsExtraEscapeChar(char c)
        {
            for (int i = 0; i < s_extraEscapeChars.Length; i++)
            {
                if (c == s_extraEscapeChars[i])
                {
                    return true;
                }
            }
            return false;
        }

        public override void WriteString(string text)
        {
            if (text != null)
            {
                // Text with no CR or LF, or any text while escaping is off, takes the base path
                // unchanged; null writes nothing.
                if (!this.m_escapeNewLines || (text.IndexOfAny(s_extraEscapeChars) == -1))
                {
                    base.WriteString(text);
                }
                else
                {
                    // Splits the text into runs between newline characters. Example for a, CR, LF,
                    // b: writes a, the reference for CR, the zero-length run between CR and LF
                    // (which writes nothing), the reference for LF, then b after the loop.
                    char[] buffer = text.ToCharArray();
                    int start = 0;
                    int i = 0;
                    while (i < buffer.Length)
                    {
                        char c = buffer[i];
                        if (IsExtraEscapeChar(c))
                        {
                            this.WriteChars(buffer, start, i - start);
                            this.WriteCharEntity(c);
                            start = i + 1;
                        }
                        i++;
                    }
                    this.WriteChars(buffer, start, i - start);
                }
            }
        }

        public bool EscapeNewLines
        {
            get => this.m_escapeNewLines;
            set => this.m_escapeNewLines = value;
        }
    }
}
