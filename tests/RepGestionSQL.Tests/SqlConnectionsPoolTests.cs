using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;

using Xunit;

using TemplateObjet;
using RepCommon;
using LoadResources;
using NetworkLayer;
using NetworkLayer.Utilitaires;
using RepGestionSQL;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepGestionSQL.Tests
{
	/// <summary>
	/// Les tests du pool, sur la base de REPGESTIONSQL_URL ; chacun efface ce qu'il a créé.
	/// </summary>
	public class SqlConnectionsPoolTests : IDisposable
	{
		static readonly string Url = Environment.GetEnvironmentVariable("REPGESTIONSQL_URL") ?? "postgresql://postgres:postgres@localhost:5432/repgestionsql";
		const int Delai = 10000;

		readonly List<SqlConnectionsPool> _Pools = new List<SqlConnectionsPool>();
		readonly ProgressTraitment _Traitment = new ProgressTraitment();

		/// <summary>
		/// Un pool joint comme par son appelant : AssureInternalConfigTableExists à la préparation.
		/// </summary>
		SqlConnectionsPool NouveauPool()
		{
			SqlConnectionsPool Pool = new SqlConnectionsPool();
			Pool.PrepareOriginalSqlConnection += (SqlPool, Args) => SqlPool.AssureInternalConfigTableExists(Args.ConnectionTraitment, Args.SqlConnection);
			Pool.DbURL = new VNWURL(Url);
			_Pools.Add(Pool);
			return Pool;
		}

		static object Lire(DbConnection Connection, string Sql, object Valeur = null)
		{
			using (DbCommand Command = Connection.CreateCommand())
			{
				Command.CommandText = Sql;
				if (Valeur != null)
				{
					DbParameter Parametre = Command.CreateParameter();
					Parametre.ParameterName = "valeur";
					Parametre.Value = Valeur;
					Command.Parameters.Add(Parametre);
				}
				return Command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Lance Action sur un autre fil ; Pendant s'exécute ici 200 ms plus tard, puis on attend la
		/// fin du fil et on rend son exception.
		/// </summary>
		static Exception Attendre(ThreadStart Action, ThreadStart Pendant = null)
		{
			Exception Erreur = null;
			Thread Autre = new Thread(() =>
			{
				try { Action(); }
				catch (Exception e) { Erreur = e; }
			});
			Autre.Start();
			if (Pendant != null)
			{
				Thread.Sleep(200);
				Pendant();
			}
			Assert.True(Autre.Join(Delai));
			return Erreur;
		}

		public SqlConnectionsPoolTests()
		{
			Nettoyer();
		}

		public void Dispose()
		{
			foreach (SqlConnectionsPool Pool in _Pools)
				Pool.CloseConnections(new ProgressTraitment());

			Nettoyer();
		}

		/// <summary>
		/// Efface ce que les tests créent dans la base.
		/// </summary>
		static void Nettoyer()
		{
			using (DbConnection Connection = StringSQL.CreateConnection(new VNWURL(Url)))
			{
				Connection.Open();
				Lire(Connection, "DROP TABLE IF EXISTS internaldatas; DROP TABLE IF EXISTS essai_schema; DELETE FROM tableversion WHERE nomtable = @valeur", "essai.sql");
			}
		}

		[Fact]
		public void DistribueEtReprendLesConnexions()
		{
			SqlConnectionsPool SansUrl = new SqlConnectionsPool();
			UEG_Exception Erreur = Assert.Throws<UEG_Exception>(() => SansUrl.GetConnection(_Traitment, 1000));
			Assert.Equal(16777251, Erreur.UError.IdErr);
			Assert.Equal(33554570, Assert.IsType<UEG_Exception>(Erreur.InnerException).UError.IdErr);

			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Assert.Equal(ConnectionState.Open, Connection.State);
			Assert.Equal(1, Pool.NbUsedConnections);
			Assert.True(Pool.ConnectionsInfo[0].InUse);
			Assert.Equal(Thread.CurrentThread.ManagedThreadId, Pool.ConnectionsInfo[0].ThreadId);

			// Une seule connexion permise : un second appelant attend, puis abandonne.
			Assert.Throws<TimeoutException>(() => Pool.GetConnection(_Traitment, 300));

			// ... ou reçoit la même connexion après Delock.
			DbConnection Reprise = null;
			Assert.Null(Attendre(() => Reprise = Pool.GetConnection(new ProgressTraitment(), Delai), () => Pool.Delock(Connection)));
			Assert.Same(Connection, Reprise);
			Assert.Equal(1, Pool.NbActiveConnections);

			SqlConnectionsPool MauvaisMotDePasse = new SqlConnectionsPool();
			MauvaisMotDePasse.DbURL = new VNWURL(Url.Replace(new VNWURL(Url).Password + "@", "mauvais@"));
			Erreur = Assert.Throws<UEG_Exception>(() => MauvaisMotDePasse.GetConnection(_Traitment));
			Assert.Equal(16777251, Erreur.UError.IdErr);
			Assert.Equal(0, MauvaisMotDePasse.NbActiveConnections);
		}

		[Fact]
		public void PremiereConnexion()
		{
			List<string> Evenements = new List<string>();
			SqlConnectionsPool Pool = new SqlConnectionsPool();
			Pool.PrepareOriginalSqlConnection += (SqlPool, Args) =>
			{
				Evenements.Add("Prepare");
				SqlPool.AssureInternalConfigTableExists(Args.ConnectionTraitment, Args.SqlConnection);
			};
			Pool.OriginalSqlConnection += (SqlPool, Args) => Evenements.Add("Original");
			Pool.NewSqlConnection += (SqlPool, SqlConnection) => Evenements.Add("New");
			Pool.DbURL = new VNWURL(Url);
			_Pools.Add(Pool);
			Assert.Equal(SqlConnectionsPool.PoolerState.Initing, Pool.State);

			DbConnection Connection = Pool.GetConnection(_Traitment);

			Assert.Equal(new[] { "Prepare", "Original", "New" }, Evenements);
			Assert.Equal(SqlConnectionsPool.PoolerState.NoState, Pool.State);
			int VersionServeur = Convert.ToInt32(Lire(Connection, "SHOW server_version_num"));
			Assert.Equal(VersionServeur / 10000, Pool.Version_Actuelle.Major);
			Assert.Equal(VersionServeur % 10000, Pool.Version_Actuelle.Minor);
			// Sans table magasin, la version conseillée est l'ancienne, plus vieille que le serveur.
			Assert.Equal(LoadPack.PostgreSQL_Conseilleeold, Pool.Version_A_Avoir);
			Assert.True(Pool.Is_SGBDM_Updated);
			Assert.Equal(-1, Pool.BDD_NUR);
			Assert.True(Pool.Connected);
		}

		[Fact]
		public void RefusEtConnexionDeSecoursParLesGestionnaires()
		{
			SqlConnectionsPool Refus = NouveauPool();
			Refus.PrepareOriginalSqlConnection += (SqlPool, Args) => Args.CancelConnection = true;
			UEG_Exception Erreur = Assert.Throws<UEG_Exception>(() => Refus.GetConnection(_Traitment));
			Assert.IsType<CancelException>(Erreur.InnerException);
			Assert.Equal(SqlConnectionsPool.PoolerState.Initing, Refus.State);
			Assert.Equal(0, Refus.NbActiveConnections);

			int Preparations = 0;
			SqlConnectionsPool Pool = NouveauPool();
			Pool.PrepareOriginalSqlConnection += (SqlPool, Args) => Preparations++;
			Pool.OriginalSqlConnection += (SqlPool, Args) => Args.EmergencyDone = true;
			DbConnection Secours = Pool.GetConnection(_Traitment);
			Pool.Delock(Secours);
			Assert.Equal(ConnectionState.Closed, Secours.State);
			Assert.Equal(0, Pool.NbActiveConnections);
			Assert.False(Pool.Connected);

			Pool.GetConnection(_Traitment);
			Assert.Equal(2, Preparations);
		}

		[Fact]
		public void ConnexionDeSecoursMalgreLeSchema()
		{
			// La préparation laisse la session dans une transaction en échec : le NUR et le schéma
			// ne se lisent plus.
			SqlConnectionsPool Pool = new SqlConnectionsPool();
			Pool.PrepareOriginalSqlConnection += (SqlPool, Args) =>
			{
				new SQLDirectReader(Args.SqlConnection, TypeQuery.NonQuery, "BEGIN").Execute();
				Assert.ThrowsAny<Exception>(() => new SQLDirectReader(Args.SqlConnection, TypeQuery.NonQuery, "SELECT 1/0").Execute());
			};
			Pool.DbURL = new VNWURL(Url);
			_Pools.Add(Pool);

			Assert.Throws<UEG_Exception>(() => Pool.GetConnection(_Traitment));

			DbConnection Connection = Pool.GetEmergencyConnection(_Traitment);
			Assert.Equal(-2, Pool.BDD_NUR);
			Lire(Connection, "ROLLBACK");
			Assert.Equal(1, Convert.ToInt32(Lire(Connection, "SELECT 1")));
		}

		[Fact]
		public void FermeLesConnexions()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Pool.Close(Connection);
			Assert.Equal(ConnectionState.Closed, Connection.State);
			Assert.Equal(0, Pool.NbActiveConnections);
			Assert.Equal(0, Pool.NbUsedConnections);

			// Les connexions libres fermées par l'accès exclusif ne comptent plus.
			Pool.MaxConcurrentConnect = 3;
			DbConnection Sauvegarde = Pool.GetConnection(_Traitment);
			DbConnection Libre = Pool.GetConnection(_Traitment);
			Pool.Delock(Pool.GetConnection(_Traitment));
			Pool.Delock(Libre);
			Assert.Equal(3, Pool.NbActiveConnections);
			Pool.ReleaseExclusiveAccess(Pool.ObtainExclusiveAccess(_Traitment, Sauvegarde, SqlMaintenanceOperation.Backup, ""));
			Assert.Equal(1, Pool.NbActiveConnections);
			Assert.Equal(1, Pool.NbUsedConnections);

			Pool.CloseConnections(_Traitment);
			Assert.Equal(ConnectionState.Closed, Sauvegarde.State);
			Assert.Equal(0, Pool.NbActiveConnections);
			Assert.False(Pool.Connected);
			Connection = Pool.GetConnection(_Traitment);
			Assert.True(Pool.Connected);

			Pool.DbURL = new VNWURL();
			Assert.Equal(ConnectionState.Closed, Connection.State);
			Assert.Equal(0, Pool.NbActiveConnections);
		}

		[Fact]
		public void AccesExclusif()
		{
			SqlConnectionsPool Pool = NouveauPool();
			Pool.MaxConcurrentConnect = 2;
			DbConnection Sauvegarde = Pool.GetConnection(_Traitment);
			DbConnection Autre = Pool.GetConnection(_Traitment);
			Pool.Delock(Autre);

			SqlAccessLockContext Verrou = Pool.ObtainExclusiveAccess(_Traitment, Sauvegarde, SqlMaintenanceOperation.Backup, "sauvegarde");
			Assert.Equal(ConnectionState.Closed, Autre.State);
			Assert.Equal(SqlMaintenanceOperation.Backup, Pool.ExclusiveLockReason);
			Verrou.LockProgress = 40;
			Assert.Equal(40, Pool.ExclusiveLockProgress);

			// Le détenteur passe ; un autre fil attend jusqu'à son délai.
			Pool.Delock(Pool.GetConnection(_Traitment, Delai));
			Assert.IsType<TimeoutException>(Attendre(() => Pool.GetConnection(new ProgressTraitment(), 300)));

			SqlAccessLockContext Imbrique = Pool.ObtainExclusiveAccess(_Traitment, Sauvegarde, SqlMaintenanceOperation.Restore, "restauration");
			Assert.Equal(SqlMaintenanceOperation.Restore, Pool.ExclusiveLockReason);
			Pool.ReleaseExclusiveAccess(Imbrique);
			Assert.Equal(SqlMaintenanceOperation.Backup, Pool.ExclusiveLockReason);

			DbConnection Obtenue = null;
			Assert.Null(Attendre(() => Obtenue = Pool.GetConnection(new ProgressTraitment(), Delai), () =>
			{
				Assert.Null(Obtenue);
				Pool.ReleaseExclusiveAccess(Verrou);
			}));
			Assert.NotNull(Obtenue);

			Assert.Equal(SqlMaintenanceOperation.None, Pool.ExclusiveLockReason);
			Assert.Throws<Exception>(() => Pool.ReleaseExclusiveAccess(Verrou));
		}

		[Fact]
		public void Schema()
		{
			SqlConnectionsPool Pool = NouveauPool();
			Assert.Equal(new List<string> { "data_name", "data_value" }, Pool.BaseSchema["internaldatas"]);

			DbConnection Connection = Pool.GetConnection(_Traitment);
			Lire(Connection, "CREATE TABLE essai_schema (colonne INT)");
			Pool.Delock(Connection);
			Assert.False(Pool.BaseSchema.ContainsKey("essai_schema"));
			Pool.InvalidateSchema();
			Assert.True(Pool.BaseSchema.ContainsKey("essai_schema"));

			Connection = Pool.GetConnection(_Traitment);
			Lire(Connection, "DROP TABLE essai_schema");
			Pool.ReloadSchema(Connection);
			Assert.False(Pool.BaseSchema.ContainsKey("essai_schema"));

			// L'intégrité : une connexion fermée, l'erreur 16777251 ou un arrêt dans la chaîne.
			Assert.True(Pool.GetBaseIntegrity(new Exception(), Connection));
			Assert.False(Pool.GetBaseIntegrity(new Exception("", new UEG_Exception(16777251)), Connection));
			Assert.False(Pool.GetBaseIntegrity(new CancelException(false), Connection));
			DbConnection Fermee = StringSQL.CreateConnection(new VNWURL(Url));
			Assert.ThrowsAny<Exception>(() => Pool.ReloadSchema(Fermee));
			Assert.False(Pool.IsBaseOkay);
		}

		[Fact]
		public void TestConnector()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Assert.True(Pool.TestConnector(_Traitment, Connection));
			Connection.Close();
			Assert.False(Pool.TestConnector(_Traitment, Connection));
		}

		[Fact]
		public void IsSGBDMOverloaded()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Lire(Connection, "SET statement_timeout = 50");
			Exception Expiration = Record.Exception(() => new SQLDirectReader(Connection, "SELECT pg_sleep(1)").Execute());
			Exception Syntaxe = Record.Exception(() => new SQLDirectReader(Connection, "SELEC 1").Execute());

			Assert.True(Pool.IsSGBDMOverloaded(Expiration));
			Assert.True(Pool.IsSGBDMOverloaded(new UEG_Exception(Expiration, 16777251)));
			Assert.False(Pool.IsSGBDMOverloaded(Syntaxe));
		}

		[Fact]
		public void DonneesInternes()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Assert.Equal(new DateTime(2000, 1, 1), Pool.LastBackup);
			Assert.True(DateTime.Now - Pool.LastRestore < TimeSpan.FromMinutes(1));

			Assert.Equal("défaut", Pool.GetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.LastSyncBDD, "défaut"));
			Assert.Equal("défaut", Pool.GetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.LastSyncBDD, "autre"));

			Pool.SetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.LastSyncBDD, "l'été");
			Assert.Equal("l'été", Pool.GetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.LastSyncBDD, ""));

			Pool.SetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.LastBackup, "2024-05-06 07:08:09");
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), Pool.LastBackup);
		}

		[Fact]
		public void TestTable()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Assert.True(Pool.TestTable(_Traitment, Connection, "internaldatas"));
			Assert.False(Pool.TestTable(_Traitment, Connection, "table_absente"));
			Assert.ThrowsAny<DbException>(() => Pool.TestTable(_Traitment, Connection, "internaldatas WHERE"));
			// Une erreur sans DbException interne, ici une connexion fermée, est relevée aussi.
			Connection.Close();
			Assert.Throws<InvalidOperationException>(() => Pool.TestTable(_Traitment, Connection, "table_absente"));
		}

		[Fact]
		public void TagDeBase()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Pool.ChangeBDDTag(_Traitment, Connection, "tag-essai");
			Assert.Equal("tag-essai", Pool.BDD_UID);
			Assert.Equal("tag-essai", Pool.GetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.TagBase, ""));
			Assert.False(Pool.NeedToDownloadFromParent);

			Pool.SetReloadBaseTag(_Traitment, Connection);
			Assert.True(Pool.NeedToDownloadFromParent);
			Assert.False(Pool.IsBaseOkay);
			Pool.SetBaseIntegrity(true);
			Assert.True(Pool.IsBaseOkay);
		}

		[Fact]
		public void ForceRemiseAJour()
		{
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Pool.ForceRemiseAJour(_Traitment, Connection, "essai.sql", 1.5m);
			Assert.Equal(1.5m, Lire(Connection, "SELECT version FROM tableversion WHERE nomtable = @valeur", "essai.sql"));
			Pool.ForceRemiseAJour(_Traitment, Connection, "essai.sql", 2.25m);
			Assert.Equal(2.25m, Lire(Connection, "SELECT version FROM tableversion WHERE nomtable = @valeur", "essai.sql"));
		}

		[Fact]
		public void ReglagesDuPlanificateur()
		{
			// Une valeur propre à la session, autre que celle par défaut, pour voir qu'elle est relue.
			SqlConnectionsPool Pool = NouveauPool();
			DbConnection Connection = Pool.GetConnection(_Traitment);
			Lire(Connection, "ALTER ROLE CURRENT_USER SET geqo_threshold = 10");
			try
			{
				Pool.CloseConnections(_Traitment);
				Connection = Pool.GetConnection(_Traitment);

				Pool.SetOptimisation(Connection, 5, 3, 4);
				Assert.Equal("5", Lire(Connection, "SHOW geqo_threshold"));
				Assert.Equal("3", Lire(Connection, "SHOW join_collapse_limit"));
				Assert.Equal("4", Lire(Connection, "SHOW from_collapse_limit"));

				Pool.RestaureOptimisation(Connection);
				Assert.Equal("10", Lire(Connection, "SHOW geqo_threshold"));
				Assert.Equal("8", Lire(Connection, "SHOW join_collapse_limit"));
				Assert.Equal("8", Lire(Connection, "SHOW from_collapse_limit"));
			}
			finally
			{
				Lire(Connection, "ALTER ROLE CURRENT_USER RESET geqo_threshold");
			}
		}

		[Fact]
		public void SignauxDeMiseAJourDuServeur()
		{
			// Une version conseillée plus récente que le serveur : il n'est pas à jour.
			Version Conseillee = LoadPack.PostgreSQL_Conseilleeold;
			LoadPack.PostgreSQL_Conseilleeold = new Version(99, 0);
			try
			{
				SqlConnectionsPool Pool = NouveauPool();
				DbConnection Connection = Pool.GetConnection(_Traitment);
				Assert.False(Pool.Is_SGBDM_Updated);

				Pool.SignalNoSGBDMUpdateWanted(_Traitment, Connection);
				Assert.True(Pool.Is_SGBDM_Updated);
				Assert.Equal("99.0/" + LoadPack.ProductVersion, Pool.GetInternalDataValue(_Traitment, Connection, SqlConnectionsPool.InternalDataTypes.StopAskSGBDMUpdateAsk, ""));

				Pool.SignalConversionError();
				Pool.SignalSGBDMLockForUpdate(true);
				Assert.Equal(SqlConnectionsPool.PoolerState.ConversionError | SqlConnectionsPool.PoolerState.UpdatingSGBDM, Pool.State);
				Pool.SignalSGBDMLockForUpdate(false);
				Assert.Equal(SqlConnectionsPool.PoolerState.ConversionError, Pool.State);
			}
			finally
			{
				LoadPack.PostgreSQL_Conseilleeold = Conseillee;
			}
		}

		[Fact]
		public void ArretDUneAttente()
		{
			SqlConnectionsPool Pool = NouveauPool();
			Pool.GetConnection(_Traitment);

			ProgressTraitment Arret = new ProgressTraitment();
			Stopwatch Duree = Stopwatch.StartNew();
			Exception Erreur = Attendre(() => Pool.GetConnection(Arret, Delai), Arret.Cancel);

			Assert.True(Duree.ElapsedMilliseconds < Delai / 2);
			Assert.True(Erreur is CancelException || Erreur.InnerException is CancelException);
		}
	}
}
