-- Schéma PostgreSQL de la base du magasin : les tables et colonnes que lisent la synchronisation
-- PrestaShop, le port imprimante et leurs objets métier.
-- Chaque table reçoit à la fin t_lastmodif (UTC, sans fuseau) tenu à jour à chaque UPDATE.

-- Société, magasins, pays
CREATE TABLE pays (no_pays bigserial PRIMARY KEY, pays text, code_iso text);
CREATE TABLE magasin (no_magasin bigserial PRIMARY KEY, code_magasin integer NOT NULL, nom text, adresse1 text, adresse2 text,
    code_postal text, ville text, tel1 text, tel2 text, no_pays bigint, no_societe bigint, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE monnaies (no_monnaies bigserial PRIMARY KEY, nom text, symbole text, code_int char(3));

-- Site web : réglages (JSON) et points de synchronisation
CREATE TABLE si_site (no_si_site bigserial PRIMARY KEY, no_magasin bigint NOT NULL, parametres text NOT NULL DEFAULT '{}',
    checkpoint text NOT NULL DEFAULT '');

-- Catalogue
CREATE TABLE marque (no_marque bigserial PRIMARY KEY, nom text);
CREATE TABLE si_marque (no_marque bigint, no_si_site bigint, libelle text, description text, no_sequencephoto bigint, PRIMARY KEY (no_marque, no_si_site));
CREATE TABLE classification (no_classification bigserial PRIMARY KEY, no_classificationlien bigint, libelle text,
    quarantaine integer NOT NULL DEFAULT 0, t_niveau integer NOT NULL DEFAULT 0);
CREATE TABLE si_classification (no_classification bigint, no_si_site bigint, libelle text, description text, no_sequencephoto bigint,
    PRIMARY KEY (no_classification, no_si_site));
CREATE TABLE collection (no_collection bigserial PRIMARY KEY, libelle text, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE saison (no_saison bigserial PRIMARY KEY, libelle text, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE grille_taille (no_grille_taille bigserial PRIMARY KEY, libelle text);
CREATE TABLE libtaille (no_libtaille bigserial PRIMARY KEY, libelle text, ordre integer NOT NULL DEFAULT 0, no_grille_taille bigint,
    quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE modele (no_modele bigserial PRIMARY KEY, code_modele text, libelle text, no_marque bigint, no_classification bigint,
    no_categorie1 bigint, no_categorie2 bigint, no_categorie3 bigint, no_categorie4 bigint, poids integer, volume integer[],
    ecotaxeht numeric NOT NULL DEFAULT 0, no_groupe_taxe bigint, flag integer NOT NULL DEFAULT 0, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE si_modele (no_modele bigint, no_si_site bigint, libelle text, description text, summary text, PRIMARY KEY (no_modele, no_si_site));
CREATE TABLE critmod (no_critmod bigserial PRIMARY KEY, no_modele bigint, no_collection bigint, no_saison bigint,
    no_niveau1 bigint, no_niveau2 bigint, no_niveau3 bigint, no_niveau4 bigint, no_sequencephoto bigint,
    quarantaine integer NOT NULL DEFAULT 0, t_lastmaj timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));
CREATE TABLE si_critmod (no_critmod bigint, no_si_site bigint, published integer NOT NULL DEFAULT 0, PRIMARY KEY (no_critmod, no_si_site));
CREATE TABLE article (no_article bigserial PRIMARY KEY, no_critmod bigint, no_libtaille bigint, no_magasin bigint,
    pva numeric NOT NULL DEFAULT 0, paht numeric NOT NULL DEFAULT 0, stock integer NOT NULL DEFAULT 0, qrev integer NOT NULL DEFAULT 0,
    qtrarep integer NOT NULL DEFAULT 0, quarantaine integer NOT NULL DEFAULT 0,
    t_dateinsert timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));
-- Codes : 0 référence, 1 EAN13, 2 carte client ou bon
CREATE TABLE code (no_code bigserial PRIMARY KEY, code text NOT NULL, type smallint NOT NULL DEFAULT 0);
CREATE TABLE critcode (no_code bigint PRIMARY KEY, no_critmod bigint, no_libtaille bigint);
CREATE TABLE groupetheme (no_groupetheme bigserial PRIMARY KEY, libelle text, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE theme (no_theme bigserial PRIMARY KEY, libelle text, no_groupetheme bigint, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE si_theme (no_theme bigint, no_si_site bigint, libelle text, PRIMARY KEY (no_theme, no_si_site));
CREATE TABLE thememodele (no_theme bigint, no_modele bigint, PRIMARY KEY (no_theme, no_modele));
CREATE TABLE sequencephoto (no_sequencephoto bigserial PRIMARY KEY);
CREATE TABLE photo (no_photo bigserial PRIMARY KEY, md5 text, size integer, data bytea);
CREATE TABLE listesequencephoto (no_sequencephoto bigint, no_photo bigint, index integer NOT NULL DEFAULT 0, PRIMARY KEY (no_sequencephoto, no_photo));

-- Niveaux 1 à 4 (couleurs, etc.) et catégories 1 à 4
DO $$ BEGIN FOR i IN 1..4 LOOP
    EXECUTE format('CREATE TABLE niveau%s (no_niveau%s bigserial PRIMARY KEY, libelle text, quarantaine integer NOT NULL DEFAULT 0)', i, i);
    EXECUTE format('CREATE TABLE si_niveau%s (no_niveau%s bigint, no_si_site bigint, libelle text, generic_name text, code_couleur text, PRIMARY KEY (no_niveau%s, no_si_site))', i, i, i);
    EXECUTE format('CREATE TABLE categorie%s (no_categorie%s bigserial PRIMARY KEY, libelle text, quarantaine integer NOT NULL DEFAULT 0)', i, i);
    EXECUTE format('CREATE TABLE si_categorie%s (no_categorie%s bigint, no_si_site bigint, libelle text, description text, summary text, no_sequencephoto bigint, PRIMARY KEY (no_categorie%s, no_si_site))', i, i, i);
END LOOP; END $$;

-- Taxes : taux en fraction (0.2)
CREATE TABLE taxe (no_taxe bigserial PRIMARY KEY, no_groupe_taxe bigint, no_pays bigint, ordre integer NOT NULL DEFAULT 1, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE tauxtaxe (no_taxe bigint, taux numeric NOT NULL, date_debut timestamp without time zone NOT NULL, date_fin timestamp without time zone NOT NULL,
    quarantaine integer NOT NULL DEFAULT 0);

-- Promotions et soldes
CREATE TABLE soldeentete (no_soldeentete bigserial PRIMARY KEY, libelle text, promotion boolean NOT NULL DEFAULT true, ndemarque integer NOT NULL DEFAULT 1,
    internet boolean NOT NULL DEFAULT true, code text NOT NULL DEFAULT '', quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE soldemagasin (no_soldemagasin bigserial PRIMARY KEY, no_soldeentete bigint, no_magasin bigint,
    date1 timestamp without time zone, date2 timestamp without time zone, date3 timestamp without time zone, date4 timestamp without time zone,
    date5 timestamp without time zone, date6 timestamp without time zone, date_fin date, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE soldeprix (no_soldeprix bigserial PRIMARY KEY, no_soldemagasin bigint, no_article bigint,
    p1 numeric NOT NULL DEFAULT 0, pvs1 numeric NOT NULL DEFAULT 0, p2 numeric NOT NULL DEFAULT 0, pvs2 numeric NOT NULL DEFAULT 0,
    p3 numeric NOT NULL DEFAULT 0, pvs3 numeric NOT NULL DEFAULT 0, p4 numeric NOT NULL DEFAULT 0, pvs4 numeric NOT NULL DEFAULT 0,
    p5 numeric NOT NULL DEFAULT 0, pvs5 numeric NOT NULL DEFAULT 0, p6 numeric NOT NULL DEFAULT 0, pvs6 numeric NOT NULL DEFAULT 0,
    quarantaine integer NOT NULL DEFAULT 0);

-- Clients : famille (adresse, magasin), membres, cartes
CREATE TABLE familleclient (no_familleclient bigserial PRIMARY KEY, no_magasin bigint, no_pays bigint,
    date_create timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'), quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE membre (no_membre bigserial PRIMARY KEY, no_familleclient bigint, ident text NOT NULL DEFAULT '', nom text NOT NULL DEFAULT '',
    prenom text NOT NULL DEFAULT '', mail text, tel1 text NOT NULL DEFAULT '', tel2 text NOT NULL DEFAULT '', sexe text, memo text NOT NULL DEFAULT '',
    chef boolean NOT NULL DEFAULT false, flag integer NOT NULL DEFAULT 0, jj1 integer, mm1 integer, aa1 integer, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE typecarte (no_typecarte bigserial PRIMARY KEY, libelle text, texte_fidelite text NOT NULL DEFAULT '');
CREATE TABLE carteclient (no_carteclient bigserial PRIMARY KEY, no_membre bigint, no_typecarte bigint, no_code bigint,
    date_emit timestamp without time zone, points numeric NOT NULL DEFAULT 0, quarantaine integer NOT NULL DEFAULT 0);

-- Bons (flag : bit 1 = bon cadeau ; n_impression : impressions comptées)
CREATE TABLE bon (no_bon bigserial PRIMARY KEY, no_membre bigint, no_monnaies bigint, no_code bigint, date_emis timestamp without time zone,
    date_validite timestamp without time zone, montant numeric NOT NULL DEFAULT 0, pourcentage numeric, libelle text, type_bon integer NOT NULL,
    flag smallint NOT NULL DEFAULT 0, n_impression integer NOT NULL DEFAULT 0, n_retour integer NOT NULL DEFAULT 0,
    date_retour timestamp without time zone, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE cpcarte (no_cpcarte bigserial PRIMARY KEY, no_code bigint, valeur numeric NOT NULL DEFAULT 0,
    date_depart date, date_validite date);

-- Ventes : journée (entvte), vente (ligvte), lignes (detvte) et règlements (modreg)
CREATE TABLE reglement (no_reglement bigserial PRIMARY KEY, libelle text, code_web text);
CREATE TABLE rfs (no_rfs bigserial PRIMARY KEY, code text NOT NULL, libelle text, no_groupe_taxe bigint);
CREATE TABLE entvte (no_entvte bigserial PRIMARY KEY, no_magasin bigint NOT NULL, code_caisse smallint NOT NULL, date_vte date NOT NULL);
CREATE TABLE ligvte (no_ligvte bigserial PRIMARY KEY, no_entvte bigint NOT NULL, no_vendeur bigint, no_carteclient bigint,
    libelle text NOT NULL DEFAULT '', tag text, internet boolean NOT NULL DEFAULT false, postemail boolean NOT NULL DEFAULT false,
    heure timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));
CREATE TABLE detvte (no_detvte bigserial PRIMARY KEY, no_ligvte bigint NOT NULL, no_article bigint, no_rfs bigint, code text,
    libelle text, qte integer NOT NULL, pvu numeric NOT NULL, pvt numeric NOT NULL, taxe1 numeric NOT NULL DEFAULT 1);
CREATE TABLE modreg (no_modreg bigserial PRIMARY KEY, no_ligvte bigint NOT NULL, no_reglement bigint, no_bon bigint,
    rg numeric NOT NULL, transac_id text, date_dif date);
CREATE TABLE service (no_service bigserial PRIMARY KEY, titre text NOT NULL DEFAULT '', texte_ticket text NOT NULL DEFAULT '');
-- Saisies par codes-barres (type_saisie : valeur de TypeSaisie ; no_magasin_dest : arrivée d'un transfert) et leurs lignes ;
-- lignes_saisiebarre donne les lignes telles que la caisse les imprime (modèle et taille selon les options, tri 1 : par code)
CREATE TABLE saisiebarre (no_saisiebarre bigserial PRIMARY KEY, type_saisie integer NOT NULL, no_magasin bigint, no_magasin_dest bigint,
    libelle text NOT NULL DEFAULT '', date_saisie timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));
CREATE TABLE detsaisiebarre (no_detsaisiebarre bigserial PRIMARY KEY, no_saisiebarre bigint NOT NULL, code text NOT NULL,
    qte integer NOT NULL DEFAULT 1, prix numeric);
CREATE FUNCTION lignes_saisiebarre(p_no bigint, avec_code boolean, avec_libelle boolean, crit integer, tri integer)
RETURNS TABLE (code text, code_modele text, lib_modele text, taille text, qte integer, prix numeric) AS $$
    SELECT d.code, CASE WHEN avec_code THEN mo.code_modele END, CASE WHEN avec_libelle THEN mo.libelle END,
        CASE WHEN crit > 0 THEN t.libelle END, d.qte, d.prix
    FROM detsaisiebarre d LEFT JOIN code c ON c.code = d.code LEFT JOIN critcode cc ON cc.no_code = c.no_code
        LEFT JOIN critmod cm ON cm.no_critmod = cc.no_critmod LEFT JOIN modele mo ON mo.no_modele = cm.no_modele
        LEFT JOIN libtaille t ON t.no_libtaille = cc.no_libtaille
    WHERE d.no_saisiebarre = p_no ORDER BY CASE WHEN tri = 1 THEN d.code END, d.no_detsaisiebarre
$$ LANGUAGE sql STABLE;

-- Paramètres de l'utilisateur et journal d'audit fiscal
CREATE TABLE parametre (cle text PRIMARY KEY, valeur text NOT NULL DEFAULT '');
CREATE TABLE journal_audit (no_audit bigserial PRIMARY KEY, code integer NOT NULL, tag text, detail text,
    date_audit timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE 'utc'));

-- t_lastmodif sur chaque table, mis à jour à chaque modification
CREATE FUNCTION maj_t_lastmodif() RETURNS trigger AS $$
BEGIN
    NEW.t_lastmodif := now() AT TIME ZONE 'utc';
    RETURN NEW;
END $$ LANGUAGE plpgsql;

DO $$ DECLARE t text; BEGIN
    FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP
        EXECUTE format('ALTER TABLE %I ADD COLUMN t_lastmodif timestamp without time zone NOT NULL DEFAULT (now() AT TIME ZONE ''utc'')', t);
        EXECUTE format('CREATE TRIGGER %I BEFORE UPDATE ON %I FOR EACH ROW EXECUTE FUNCTION maj_t_lastmodif()', t || '_lastmodif', t);
    END LOOP;
END $$;
