-- Versions des fichiers appliqués à la base ; ForceRemiseAJour y écrit avec ON CONFLICT (nomtable).
CREATE TABLE IF NOT EXISTS tableversion (nomtable VARCHAR(255) NOT NULL UNIQUE, version NUMERIC NOT NULL);
