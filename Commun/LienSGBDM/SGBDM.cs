using System.Collections.Generic;
using RepGestionBase;

namespace LienSGBDM
{
    /// <summary>Les bases ouvertes par le programme : chaque contexte s'y inscrit à sa création.</summary>
    public static class SGBDM
    {
        public static readonly List<ContexteMetier> ListeConnexions = new List<ContexteMetier>();
    }
}
