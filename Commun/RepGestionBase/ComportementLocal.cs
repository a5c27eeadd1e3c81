namespace RepGestionBase
{
    /// <summary>Comportement du poste : options de vente.</summary>
    public class ComportementLocal
    {
        public OptionVente OptionVente { get; private set; }

        public ComportementLocal(ParametresUtilisateur parametres)
        {
            OptionVente = new OptionVente(parametres);
        }
    }
}
