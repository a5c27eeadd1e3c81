using System;
using System.Threading;

namespace RepGestionBase
{
    /// <summary>Progression d'un traitement et sa demande d'annulation.</summary>
    public class ProgressTraitment
    {
        private readonly CancellationTokenSource _Annulation = new CancellationTokenSource();

        public CancellationToken CreateCancelToken()
        {
            return _Annulation.Token;
        }

        public void Cancel()
        {
            _Annulation.Cancel();
        }

        /// <summary>Lève OperationCanceledException une fois le traitement annulé.</summary>
        public void CancelCheck()
        {
            _Annulation.Token.ThrowIfCancellationRequested();
        }

        /// <summary>Attend le temps donné, ou moins si le traitement est annulé entre-temps.</summary>
        public void CancelableSleep(int milliseconds)
        {
            _Annulation.Token.WaitHandle.WaitOne(milliseconds);
            CancelCheck();
        }
    }
}
