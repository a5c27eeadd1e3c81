using System;

namespace RepMetier
{
    /// <summary>Nature d'un modèle (bits de modele.flag).</summary>
    [Flags]
    public enum TypeModeles
    {
        tmServices = 1
    }
}
