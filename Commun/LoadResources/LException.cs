using System;

namespace LoadResources
{
    /// <summary>Exception dont le message est un texte du programme, formaté avec ses arguments.</summary>
    public class LException : Exception
    {
        public LException(string message) : base(LoadPack.Translate(message)) { }

        public LException(string format, params object[] args) : base(LoadPack.StringFormat(format, args)) { }

        public LException(string message, Exception inner) : base(LoadPack.Translate(message), inner) { }
    }
}
