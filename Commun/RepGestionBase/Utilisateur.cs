namespace RepGestionBase
{
    public class Utilisateur
    {
        public ParametresUtilisateur Params { get; private set; }

        public Utilisateur(ParametresUtilisateur parametres)
        {
            Params = parametres;
        }
    }
}
