namespace Port
{
    /// <summary>Options des étiquettes clients (non imprimées par l'imprimante Windows).</summary>
    public class OptionClients
    {
    }
}
