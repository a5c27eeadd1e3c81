using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using logger;
using Npgsql;
using RepCommon.Constantes;
using RepGestionSQL;

namespace RepGestionBase
{
    /// <summary>
    /// Le contexte d'un traitement : la base PostgreSQL (chaîne de connexion donnée par l'appelant),
    /// le journal, la progression et les paramètres de l'utilisateur.
    /// Chaque requête prend sa propre connexion du pool, si bien qu'un rappel de SQLReader peut en lancer une autre.
    /// Les requêtes nouvelles passent leurs valeurs en paramètres nommés @p0, @p1…
    /// </summary>
    public class ContexteMetier
    {
        static ContexteMetier()
        {
            // Les colonnes « timestamp without time zone » reçoivent des DateTime de tout Kind.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public string ConnectionString { get; private set; }
        public ULog Logs { get; private set; }
        public ProgressTraitment ProgressTraitment { get; private set; }
        public ParametresUtilisateur UserParams { get; private set; }

        public ContexteMetier(string connectionString)
        {
            ConnectionString = connectionString;
            Logs = new ULog(this);
            ProgressTraitment = new ProgressTraitment();
            UserParams = new ParametresUtilisateur(this);
            LienSGBDM.SGBDM.ListeConnexions.Add(this);
            if (Parametre.CurrentUser == null)
                Parametre.CurrentUser = new Utilisateur(UserParams);
        }

        private NpgsqlConnection Ouvrir()
        {
            var cn = new NpgsqlConnection(ConnectionString);
            cn.Open();
            return cn;
        }

        private static NpgsqlCommand Commande(NpgsqlConnection cn, string sql, object[] parametres)
        {
            var cmd = new NpgsqlCommand(sql, cn);
            if (parametres != null)
                for (int i = 0; i < parametres.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i.ToString(CultureInfo.InvariantCulture), parametres[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Exécute la requête et appelle le rappel une fois par ligne.</summary>
        public void SQLReader(string sql, Action<LigneSQL> callback, params object[] parametres)
        {
            using (var cn = Ouvrir())
            using (var cmd = Commande(cn, sql, parametres))
            using (var r = new LecteurConvertisseur(cmd.ExecuteReader()))
            {
                var ligne = new LigneSQL(r);
                while (r.Read())
                    callback(ligne);
            }
        }

        /// <summary>La première colonne de chaque ligne, en texte.</summary>
        public IEnumerable<string> SqlQueryListString(string sql, params object[] parametres)
        {
            var liste = new List<string>();
            SQLReader(sql, l => liste.Add(l.DataReader.GetString(0)), parametres);
            return liste;
        }

        /// <summary>La première colonne de chaque ligne non NULL, en entier.</summary>
        public IEnumerable<long> SqlQueryListInt64(string sql, params object[] parametres)
        {
            var liste = new List<long>();
            SQLReader(sql, l => { if (!l.DataReader.IsDBNull(0)) liste.Add(l.DataReader.GetInt64(0)); }, parametres);
            return liste;
        }

        /// <summary>La première colonne de la première ligne, null s'il n'y en a pas ou si elle est NULL.</summary>
        public object SqlScalar(string sql, params object[] parametres)
        {
            using (var cn = Ouvrir())
            using (var cmd = Commande(cn, sql, parametres))
            {
                var v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        public int SqlExecute(string sql, params object[] parametres)
        {
            using (var cn = Ouvrir())
            using (var cmd = Commande(cn, sql, parametres))
                return cmd.ExecuteNonQuery();
        }

        public string GetTempFilename()
        {
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Applique l'instruction sur cette base : met à jour les champs de la ligne dont la clé
        /// no_&lt;table&gt; vaut la clé de l'instruction.
        /// </summary>
        public void SendToReplicateur(Replication.InstructionUpdate instruction, RepPriorities priority, JobTypes type, object source, bool attendre)
        {
            var sets = new List<string>();
            var valeurs = new List<object>();
            foreach (var f in instruction.Fields)
            {
                sets.Add(string.Format("{0} = @p{1}", f.Name, valeurs.Count));
                valeurs.Add(f.Value);
            }
            long cle;
            valeurs.Add(long.TryParse(instruction.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out cle) ? (object)cle : instruction.Key);
            SqlExecute(string.Format("UPDATE {0} SET {1} WHERE no_{0} = @p{2}", instruction.Table, string.Join(", ", sets), valeurs.Count - 1), valeurs.ToArray());
        }
    }
}
