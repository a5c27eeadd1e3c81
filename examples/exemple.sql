-- Données d'exemple : une société, son magasin de référence (1) et un dépôt (2), un site PrestaShop
-- qui pointe sur le stand-in de la boutique (127.0.0.1:8090, clé « cle-exemple »), deux produits en
-- tailles avec leur stock, une promotion, un client, un bon et une photo.
INSERT INTO pays (no_pays, pays, code_iso) VALUES (1, 'France', 'FR');
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, code_postal, ville, tel1, no_pays, no_societe) VALUES
    (1, 10, 'Boutique Centre', '1 rue Haute', '75001', 'Paris', '0102030405', 1, 1),
    (2, 20, 'Dépôt Nord', '2 rue Basse', '59000', 'Lille', '0300000000', 1, 1);
INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (1, 'Euro', '€', 'EUR');
INSERT INTO si_site (no_si_site, no_magasin, parametres) VALUES (1, 1,
    '{"URL":"http://127.0.0.1:8090/","APIKey":"cle-exemple","ParametrageNiveaux":[0,1,2,0],"CritAnniv":1,"Options":8,
      "GroupesTaxes":{"1":"53"},"NoTypeCarte":1,"CodeCaisse":9,"NoVendeur":1,"NoReglementSubstitut":1,"NoReglementArrondi":3}');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (1, 1, 1, 1);
INSERT INTO tauxtaxe (no_taxe, taux, date_debut, date_fin) VALUES (1, 0.2, '2000-01-01', '2100-01-01');
INSERT INTO rfs (no_rfs, code, libelle) VALUES (1, 'DIVERS', 'Divers'), (2, 'PORT', 'Frais de port'), (3, 'EMBALLAGE', 'Emballage cadeau');
INSERT INTO reglement (no_reglement, libelle, code_web) VALUES (1, 'Carte bancaire', 'Carte'), (2, 'Remise', 'remise_caisse'), (3, 'Arrondi', NULL);
INSERT INTO typecarte (no_typecarte, libelle, texte_fidelite) VALUES (1, 'Web', 'Vos points : {0}');

-- Référentiels ; 16384 est « sans niveau »
INSERT INTO marque (no_marque, nom) VALUES (1, 'Marinière & Co');
INSERT INTO classification (no_classification, libelle, t_niveau) VALUES (1, 'Vêtements', 0);
INSERT INTO classification (no_classification, no_classificationlien, libelle, t_niveau) VALUES (2, 1, 'Hauts', 1);
INSERT INTO collection (no_collection, libelle) VALUES (1, 'Printemps');
INSERT INTO saison (no_saison, libelle) VALUES (1, 'Été 2026');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (1, 'bleu'), (2, 'rouge'), (16384, '');
INSERT INTO si_niveau1 (no_niveau1, no_si_site, libelle, code_couleur) VALUES (1, 1, 'Bleu marine', '#000080');
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (16384, '');
INSERT INTO niveau3 (no_niveau3, libelle) VALUES (16384, '');
INSERT INTO niveau4 (no_niveau4, libelle) VALUES (16384, '');
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (1, 'Femme');
INSERT INTO categorie2 (no_categorie2, libelle) VALUES (1, 'Pulls');
INSERT INTO categorie3 (no_categorie3, libelle) VALUES (1, 'Coton');
INSERT INTO categorie4 (no_categorie4, libelle) VALUES (1, 'Basique');
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (1, 'Tailles lettres');
INSERT INTO libtaille (no_libtaille, libelle, ordre, no_grille_taille) VALUES (1, 'S', 1, 1), (2, 'M', 2, 1), (3, 'L', 3, 1);

-- Une photo (contenu en base) dans une séquence
INSERT INTO sequencephoto (no_sequencephoto) VALUES (1);
INSERT INTO photo (no_photo, md5, size, data) VALUES (1, md5(convert_to('photo-marinière', 'UTF8')), 16, convert_to('photo-marinière', 'UTF8'));
INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES (1, 1, 0);

-- Deux produits : une marinière en deux couleurs et trois tailles, un bonnet en taille unique
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_classification, no_categorie1, no_categorie2, no_categorie3, no_categorie4,
    poids, volume, no_groupe_taxe) VALUES
    (1, 'mar01', 'Marinière', 1, 2, 1, 1, 1, 1, 350, '{300,250,20}', 1),
    (2, 'bon01', 'Bonnet', 1, 2, 1, 1, 1, 1, NULL, NULL, 1);
INSERT INTO si_modele (no_modele, no_si_site, libelle, description, summary) VALUES (1, 1, 'Marinière rayée', 'Coton épais', 'La marinière');
INSERT INTO critmod (no_critmod, no_modele, no_collection, no_saison, no_niveau1, no_niveau2, no_niveau3, no_niveau4, no_sequencephoto) VALUES
    (1, 1, 1, 1, 1, 16384, 16384, 16384, 1),
    (2, 1, 1, 1, 2, 16384, 16384, 16384, NULL),
    (3, 2, 1, 1, 16384, 16384, 16384, 16384, NULL);
INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (1, 1, 1), (2, 1, 1), (3, 1, 1);
INSERT INTO code (no_code, code, type) VALUES
    (1, 'MAR01-BS', 0), (2, 'MAR01-BM', 0), (3, 'MAR01-RM', 0), (4, 'BON01-U', 0), (5, '3000000000017', 1),
    (6, 'BON-WEB-10', 2), (7, 'CC900', 2);
INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (1, 1, 1), (2, 1, 2), (3, 2, 2), (4, 3, 2), (5, 1, 1);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pva, paht, stock) VALUES
    (1, 1, 1, 1, 39.90, 12, 5), (2, 1, 2, 1, 39.90, 12, 3), (3, 2, 2, 1, 39.90, 12, 0), (4, 3, 2, 1, 15, 4, 10),
    (5, 1, 1, 2, 39.90, 12, 7);

-- Une promotion de 20 % sur la marinière bleue S au magasin de référence
INSERT INTO soldeentete (no_soldeentete, libelle, promotion, ndemarque) VALUES (1, 'Promo de printemps', true, 1);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date_fin) VALUES (1, 1, 1, '2026-03-01', '2026-03-31');
INSERT INTO soldeprix (no_soldemagasin, no_article, p1, pvs1) VALUES (1, 1, 0.2, 31.92);

-- Un client avec sa carte, et un bon d'achat de 10 € pour lui
INSERT INTO familleclient (no_familleclient, no_magasin, no_pays) VALUES (1, 1, 1);
INSERT INTO membre (no_membre, no_familleclient, ident, nom, prenom, mail, chef, jj1, mm1, aa1) VALUES
    (1, 1, 'Mme', 'Durand', 'anne-marie', 'anne.durand@example.org', true, 14, 7, 1985);
INSERT INTO carteclient (no_carteclient, no_membre, no_typecarte, no_code, date_emit, points) VALUES (1, 1, 1, 7, '2026-01-01', 120);
INSERT INTO bon (no_bon, no_membre, no_monnaies, no_code, date_emis, date_validite, montant, libelle, type_bon) VALUES
    (1, 1, 1, 6, '2026-01-15', '2026-12-31', 10, 'Bon de bienvenue', 1);

-- Les séquences reprennent après les numéros posés ici
DO $$ DECLARE s record; BEGIN
    FOR s IN SELECT c.relname AS seq, t.relname AS tab, a.attname AS col FROM pg_class c JOIN pg_depend d ON d.objid = c.oid
        JOIN pg_class t ON t.oid = d.refobjid JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = d.refobjsubid WHERE c.relkind = 'S' LOOP
        EXECUTE format('SELECT setval(%L, GREATEST((SELECT MAX(%I) FROM %I), 1))', s.seq, s.col, s.tab);
    END LOOP;
END $$;
