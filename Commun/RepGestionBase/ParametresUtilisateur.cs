namespace RepGestionBase
{
    /// <summary>Les paramètres de l'utilisateur, gardés en base dans la table parametre (clé, valeur).</summary>
    public class ParametresUtilisateur
    {
        private readonly ContexteMetier _Ctx;

        public ComportementLocal LocalComportement { get; private set; }

        public ParametresUtilisateur(ContexteMetier ctx)
        {
            _Ctx = ctx;
            LocalComportement = new ComportementLocal(this);
        }

        /// <summary>La valeur de la clé, "" quand elle n'existe pas.</summary>
        public string GetString(string key)
        {
            return (string)_Ctx.SqlScalar("SELECT valeur FROM parametre WHERE cle = @p0", key) ?? "";
        }

        public void SetValue(string key, string value)
        {
            _Ctx.SqlExecute("INSERT INTO parametre (cle, valeur) VALUES (@p0, @p1) ON CONFLICT (cle) DO UPDATE SET valeur = EXCLUDED.valeur", key, value);
        }
    }
}
