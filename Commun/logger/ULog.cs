/*
 * Writes timestamped lines to standard error, indented two spaces for each step that is still
 * open. Do and DoAndLog write an opening line and return an Etape. Creating the Etape raises the
 * nesting level, and disposing it lowers the level again, so steps should be disposed in the
 * reverse order they were opened. The Etape from DoAndLog also writes a closing line with the
 * elapsed time. One lock on _Verrou guards both the shared level and the console writes. NF525
 * gives access to the audit journal built on the same context.
 */
using System;
using RepGestionBase;

namespace logger
{
    /// <summary>
    /// Journal d'un contexte : écrit sur la sortie d'erreur, indenté selon l'imbrication des étapes (Do).
    /// </summary>
    public class ULog
    {
        private readonly object _Verrou = new object();
        private int _Niveau;

        public bool DebugMode { get; set; }
        public NF525 NF525 { get; private set; }

        public ULog(ContexteMetier ctx)
        {
            NF525 = new NF525(ctx);
        }

        private void Ecrire(string niveau, string format, object[] args)
        {
            // Formatting happens only when arguments are passed, so a plain message that contains
            // braces is written as it is and does not throw FormatException.
            var texte = args != null && args.Length > 0 ? string.Format(format, args) : format;
            lock (_Verrou)
                Console.Error.WriteLine("{0:HH:mm:ss} {1,-7} {2}{3}", DateTime.Now, niveau, new string(' ', _Niveau * 2), texte);
        }

        /// <summary>Ouvre une étape ; sa fin est marquée par Dispose.</summary>
        public IDisposable Do(string format, params object[] args)
        {
            // The opening line is written before the Etape raises the level, so it keeps the
            // parent's indentation.
            Ecrire("ETAPE", format, args);
            return new Etape(this, null);
        }

        /// <summary>Comme Do, et journalise aussi la fin de l'étape avec sa durée.</summary>
        public IDisposable DoAndLog(string format, params object[] args)
        {
            Ecrire("ETAPE", format, args);
            // The title is formatted the same way as in Ecrire, so the closing line repeats the
            // opening text.
            return new Etape(this, args != null && args.Length > 0 ? string.Format(format, args) : format);
        }

        public void DoStep(string format, params object[] args) { Ecrire("AVANCE", format, args); }

        public void Debug(string format, params object[] args)
        {
            // When DebugMode is false, debug messages are dropped and never formatted.
            if (DebugMode)
                Ecrire("DEBUG", format, args);
        }

        public void Info(string format, params object[] args) { Ecrire("INFO", format, args); }

        public void Warning(string format, params object[] args) { Ecrire("ALERTE", format, args); }

        public void Warning(string message, Exception e) { Ecrire("ALERTE", "{0} : {1}", new object[] { message, e.Message }); }

        public void Warning(Exception e, string format, params object[] args)
        {
            Ecrire("ALERTE", format, args);
            Ecrire("ALERTE", "{0}", new object[] { e.Message });
        }

        public void Error(Exception e, string format, params object[] args)
        {
            Ecrire("ERREUR", format, args);
            // Errors print the full ToString, with its stack trace, while warnings print only the
            // exception message.
            Ecrire("ERREUR", "{0}", new object[] { e.ToString() });
        }

        private class Etape : IDisposable
        {
            private ULog _Log;
            private readonly string _Titre;
            private readonly DateTime _Debut = DateTime.Now;

            public Etape(ULog log, string titre)
            {
                _Log = log;
                _Titre = titre;
                lock (log._Verrou) log._Niveau++;
            }

            public void Dispose()
            {
                // _Log is set to null after the first Dispose, so a second Dispose neither lowers
                // the level again nor writes a second closing line.
                if (_Log == null)
                    return;
                // The level is lowered before the closing line is written, so that line lines up
                // with its opening line.
                lock (_Log._Verrou) _Log._Niveau--;
                if (_Titre != null)
                    _Log.Ecrire("ETAPE", "{0} : terminé en {1:F0} ms", new object[] { _Titre, (DateTime.Now - _Debut).TotalMilliseconds });
                _Log = null;
            }
        }
    }
}
