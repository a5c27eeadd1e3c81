namespace Port
{
    /// <summary>Liaison physique d'un port (série…) ; l'imprimante Windows n'en a pas.</summary>
    public interface IPort
    {
    }
}
