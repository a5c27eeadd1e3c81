namespace Port
{
    /// <summary>Options des étiquettes de bons (non imprimées par l'imprimante Windows).</summary>
    public class OptionBons
    {
    }
}
