/*
 * Keeps a bounded pool of database connections for one configured URL, handing them out through
 * GetConnection and taking them back through Delock or Close. Three collections share one lock on
 * _ConnectionsAll: every pooled wrapper, the queue of idle wrappers, and a map from the raw
 * DbConnection to its wrapper. The first connection opened after a reset runs a one-time setup: a
 * server version check, reading the NUR value, loading the schema and raising the connection
 * events. A stack of exclusive-access contexts keeps other threads from getting connections during
 * maintenance, and the InternalDatas key/value table stores persistent settings read and written
 * through the pool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Net.Sockets;
using System.Data.Common;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography;

using logger;
using TemplateObjet;
using RepCommon;
using LoadResources;
using NetworkLayer;
using NetworkLayer.Utilitaires;


namespace RepGestionSQL
{
	/// <summary>
	/// Contract implemented by SqlConnectionsPool below. Every connection obtained through
	/// GetConnection is expected to come back through Delock or Close.
	/// </summary>
	public interface ISqlConnectionsPool
	{
		bool IsBaseOkay { get; }

		event SqlConnectionsPool.OriginalSqlConnectionEventHandler OriginalSqlConnection;
		event SqlConnectionsPool.OriginalSqlConnectionEventHandler PrepareOriginalSqlConnection;
		event SqlConnectionsPool.NewSqlConnectionEventHandler NewSqlConnection;

		List<SqlConnectionsPool.SqlConnectionInfo> ConnectionsInfo { get; }

		DateTime LastBackup { get; }
		DateTime LastRestore { get; }

		StringSQL.BaseType TypeBase { get; }
		SqlConnectionsPool.PoolerState State { get; }

		string BDD_UID { get; }
		int BDD_NUR { get; }
		bool NeedToDownloadFromParent { get; }

		int MaxConcurrentConnect { get; set; }
		int NbActiveConnections { get; }
		int NbUsedConnections { get; }

		VNWURL DbURL { get; set; }
		RepCommon.InfoTables BaseSchema { get; }

		int ExclusiveLockProgress { get; }
		SqlMaintenanceOperation ExclusiveLockReason { get; }

		void Close(DbConnection SqlConnection);
		/// <summary>
		/// The one-argument form turns a null result into a UEG_Exception; the three-argument form
		/// lets the caller accept emergency setup.
		/// </summary>
		DbConnection GetConnection(ProgressTraitment ConnectTraitment);
		DbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut);
		DbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut, bool EmergencyAccepted);
		DbConnection GetEmergencyConnection(ProgressTraitment ConnectTraitment);
		/// <summary>
		/// Hands a borrowed connection back to the pool and wakes the threads waiting for one.
		/// </summary>
		void Delock(DbConnection Connection);

		void CloseConnections(ProgressTraitment closeTraitment);

		/// <summary>
		/// Blocks every other thread from borrowing connections until ReleaseExclusiveAccess; the
		/// given connection is the only one left open.
		/// </summary>
		SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, DbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain);
		SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, DbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain, int TimeOut);
		void ReleaseExclusiveAccess(SqlAccessLockContext Context);

		void InvalidateSchema();
		void ReloadSchema(DbConnection SqlConnection);
		void ReloadSchema(int Timeout);
		void ReloadSchema(ProgressTraitment LoadTraitment, int Timeout);

		bool TestConnector(ProgressTraitment Traitment, DbConnection Connection);
		bool IsSGBDMOverloaded(DbException e);
		bool IsSGBDMOverloaded(Exception e);

		void SignalNoSGBDMUpdateWanted(ProgressTraitment SignalTraitment, DbConnection SqlConnection);
		void SignalConversionError();

		bool TestTable(ProgressTraitment TestTraitment, DbConnection SqlConnection, string TableName);
		void AssureInternalConfigTableExists(ProgressTraitment CheckTraitment, DbConnection SqlConnection);

		string GetInternalDataValue(ProgressTraitment GetTraitment, DbConnection SqlConnection, SqlConnectionsPool.InternalDataTypes Type, string DefaultValue);
		void SetInternalDataValue(ProgressTraitment SetTraitment, DbConnection SqlConnection, SqlConnectionsPool.InternalDataTypes Type, string Value);
		void ForceRemiseAJour(ProgressTraitment SetTraitment, DbConnection SqlConnection, string NomFichier, decimal version);

		void ChangeBDDTag(ProgressTraitment ChangeTraitment, DbConnection SqlConnection, string NewTag);
		void SetReloadBaseTag(ProgressTraitment ChangeTraitment, DbConnection SqlConnection);

		void SetBaseIntegrity(bool baseIntegrity);

		void SetOptimisation(DbConnection SqlConnection, int geqo_threshold, int join_collapse_limit, int from_collapse_limit);
		void RestaureOptimisation(DbConnection SqlConnection);

		// Uniquement pour les appleurs de l'interface handler, ne pas toucher.
		void _SetBaseUID(string BaseUID);
	}


	/// <summary>
	/// Permet de  optimiser la communication avec le SGBD en géant un pull de connexions.
	/// </summary>
	public class SqlConnectionsPool : ISqlConnectionsPool, ISqlConnectionsPoolPrimaire
	{
		// Tout ce qui est touchant à la liste des ressources.
		readonly List<SqlConnection> _ConnectionsAll = new List<SqlConnection>();
		/// <summary>
		/// Idle wrappers, in release order; _FindAvailableConnection dequeues from the front and
		/// Delock enqueues at the back.
		/// </summary>
		readonly Queue<SqlConnection> _ConnectionsAvailable = new Queue<SqlConnection>();
		/// <summary>
		/// Lets callers that only hold the DbConnection find its tracking wrapper; it holds the
		/// same wrappers as _ConnectionsAll.
		/// </summary>
		readonly Dictionary<DbConnection, SqlConnection> _DbConnection2SqlConnection = new Dictionary<DbConnection, SqlConnection>();

		// Permet d'attendre (à sens unique) la libération d'une connexion.
		readonly object _BaseSchemaSyncObject = new object();
		/// <summary>
		/// Starts signaled. Delock, ReleaseExclusiveAccess and a failed search call Set, and
		/// waiters also wake after _SeekCancelTimeOut so they can check for cancellation.
		/// </summary>
		readonly AutoResetEvent _PoolChangedEvent = new AutoResetEvent(true);
		/// <summary>
		/// Serializes GetConnection, ObtainExclusiveAccess, CloseConnections and the DbURL
		/// property, so only one thread at a time searches the pool or opens a connection.
		/// </summary>
		readonly object _PoolAccessSyncObj = new object();
		/// <summary>
		/// Serializes the read-then-insert steps on InternalDatas within this process, so two
		/// threads cannot both insert the same missing key.
		/// </summary>
		readonly object _InternalValueSyncObj = new object();

		// Cache de valeurs venant de InternalDatas
		string _BDD_UID = "";
		DateTime _BDD_LAST_BACKUP = new DateTime(1999, 1, 1);
		DateTime _BDD_LAST_RESTORE = new DateTime(1999, 1, 1);
		/// <summary>
		/// -2 means the NUR could not be read; -1 is the default that GetInternalDataValue inserts
		/// when the key is missing.
		/// </summary>
		int _BDD_NUR = -2;
		/// <summary>
		/// In seconds: an idle wrapper opened more than this long ago is probed with SELECT 99
		/// before reuse.
		/// </summary>
		int _TimeBeforeChecking = 5;

		bool _SGBDM_Ideal_Update = true;
		bool _SGBDM_Can_Be_updated = false;
		Version _Version_Actuelle;
		Version _Version_A_Avoir;
		bool _BaseIntegrityCheck = true;

		public bool Is_SGBDM_Updatable { get { return _SGBDM_Can_Be_updated; } }
		public bool Is_SGBDM_Updated { get { return _SGBDM_Ideal_Update; } }
		public Version Version_Actuelle { get { return _Version_Actuelle; } }
		public Version Version_A_Avoir { get { return _Version_A_Avoir; } }

		/// <summary>
		/// False from a CloseConnections call until a non-emergency first-connection setup
		/// completes in AssureConnectionIsOK.
		/// </summary>
		public bool Connected { get { return !_DoOriginalConnection; } }

		///<summary>Etat du gestionnaire</summary>
		[Flags]
		public enum PoolerState
		{
			NoState = 0,
			ConversionError = 0x01,
			UpdatingSGBDM = 0x02,
			Initing = 0x04
		}
		PoolerState _State = PoolerState.Initing;

		/// <summary>
		/// Représente une connexion mise en cache avec des informations de suivi.
		/// </summary>
		internal class SqlConnection
		{
			/// <summary>
			/// Thread that last borrowed the connection, set by GetConnection; SqlConnectionInfo
			/// reads its ManagedThreadId.
			/// </summary>
			public Thread thread;
			public readonly int Id;
			public readonly DbConnection DbConnection;
			/// <summary>
			/// Set when AssureConnectionIsOK finishes opening the connection, not at each use, so
			/// once a connection is older than _TimeBeforeChecking seconds every reuse is probed.
			/// </summary>
			public DateTime ConnectionDate = new DateTime(2000, 1, 1);
			public DateTime LastChecked = new DateTime(2000, 1, 1);
			public bool InUse;
			public string Initiator = "";


			public SqlConnection(int Id, DbConnection DbConnection)
			{
				this.Id = Id;
				this.DbConnection = DbConnection;
			}

			/// <summary>
			/// Copied from the EmergencyDone flag set by OriginalSqlConnection handlers; Delock
			/// closes such a connection instead of queueing it again.
			/// </summary>
			public bool Emergency;

			public override string ToString()
			{
				return string.Format("Connexion SQL : {0}, InUse = {1}", DbConnection.ConnectionString, InUse);
			}

			/// <summary>
			/// Planner settings saved by SauveOptimisation when the connection opens; the initial
			/// values are replaced at that point.
			/// </summary>
			int geqo_threshold = 12;
			int join_collapse_limit = 8;
			int from_collapse_limit = 8;
			/// <summary>
			/// Reads the server's current planner settings with SHOW so RestaureOptimisation can
			/// put them back after SetOptimisation changes them for this session.
			/// </summary>
			internal void SauveOptimisation()
			{
				DbCommand Command;

				Command = DbConnection.CreateCommand();
				Command.CommandText = "SHOW geqo_threshold;";
				geqo_threshold = Convert.ToInt32(Command.ExecuteScalar());

				Command = DbConnection.CreateCommand();
				Command.CommandText = "SHOW join_collapse_limit;";
				join_collapse_limit = Convert.ToInt32(Command.ExecuteScalar());

				Command = DbConnection.CreateCommand();
				Command.CommandText = "SHOW from_collapse_limit;";
				from_collapse_limit = Convert.ToInt32(Command.ExecuteScalar());
			}

			/// <summary>
			/// Sends three SET commands on this connection only; the values are formatted integers,
			/// so no quoting is needed.
			/// </summary>
			public void SetOptimisation(int geqo_threshold, int join_collapse_limit, int from_collapse_limit)
			{
				DbCommand Command;

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET geqo_threshold = {0}", geqo_threshold);
				Command.ExecuteNonQuery();

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET join_collapse_limit = {0}", join_collapse_limit);
				Command.ExecuteNonQuery();

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET from_collapse_limit = {0}", from_collapse_limit);
				Command.ExecuteNonQuery();
			}

			/// <summary>
			/// Writes back the values captured by SauveOptimisation at open time, not the values in
			/// force before the last SetOptimisation call.
			/// </summary>
			public void RestaureOptimisation()
			{
				DbCommand Command;

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET geqo_threshold = {0}", geqo_threshold);
				Command.ExecuteNonQuery();

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET join_collapse_limit = {0}", join_collapse_limit);
				Command.ExecuteNonQuery();

				Command = DbConnection.CreateCommand();
				Command.CommandText = string.Format("SET from_collapse_limit = {0}", from_collapse_limit);
				Command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Informations publiques sur une connexion du pool.
		/// </summary>
		public class SqlConnectionInfo
		{
			public readonly bool InUse;
			public readonly int Id;
			public readonly int ThreadId;
			public readonly string Initiator;

			public SqlConnectionInfo()
			{
			}

			internal SqlConnectionInfo(SqlConnection Sql)
			{
				InUse = Sql.InUse;
				Id = Sql.Id;
				// Reads the borrowing thread recorded by GetConnection.
				ThreadId = Sql.thread.ManagedThreadId;
				Initiator = Sql.Initiator;
			}
		}

		/// <summary>
		/// Obtient une connexion SQL à utilisé parle site.
		/// </summary>
		public DbConnection GetConnection(ProgressTraitment ConnectTraitment)
		{
			DbConnection Result;

			Result = GetConnection(ConnectTraitment, -1, false);
			if (Result == null)
				throw new UEG_Exception(16777252);

			return Result;
		}

		/// <summary>
		/// Obtient une connexion SQL pour la mode urgence.
		/// </summary>
		public DbConnection GetEmergencyConnection(ProgressTraitment ConnectTraitment)
		{
			DbConnection Result;

			Result = GetConnection(ConnectTraitment, -1, true);
			if (Result == null)
				throw new UEG_Exception(16777252);

			return Result;
		}

		/// <summary>
		/// Recherche une connexion disponible, ou en crée une nouvelle si la limite le permet.
		/// </summary>
		/// <returns>null si aucune connexion n'est disponible.</returns>
		private SqlConnection _FindAvailableConnection(ULog logs)
		{
			lock (_ConnectionsAll)
			{
				while (_ConnectionsAvailable.Count > 0)
				{
					SqlConnection Connection = _ConnectionsAvailable.Dequeue();

					// Si la connexion est ancienne ou fermée, on la vérifie.
					if (((DateTime.UtcNow - Connection.ConnectionDate).TotalSeconds > _TimeBeforeChecking) || Connection.DbConnection.State == ConnectionState.Closed)
						try
						{
							// A closed connection also goes through this probe; the command then
							// throws, the empty catch swallows the error, and the wrapper falls
							// through to be replaced.
							using (IDbCommand Command = Connection.DbConnection.CreateCommand())
							{
								Command.CommandText = "SELECT 99";
								if (Convert.ToInt16(Command.ExecuteScalar()) == 99)
								{
									Connection.LastChecked = DateTime.UtcNow;
									Connection.InUse = true;
									return Connection;
								}
							}
						}
						catch
						{ }
					else
					{
						Connection.InUse = true;
						return Connection;
					}

					// Reached when the probe threw or did not return 99.
					logs.Warning("La connexion SQL n°{0} a été réinitialisée, remplacement", Connection.Id);
					Close(Connection);
				}

				// Counted after any failed wrappers were removed above, so a replacement fits
				// within the limit.
				int NbActiveConnect = NbActiveConnections;

				if (_MaxConcurrentConnect == 0 || NbActiveConnect < _MaxConcurrentConnect)
				{
					SqlConnection Result = new SqlConnection(NbActiveConnect, StringSQL.CreateConnection(_dbUrl));
					Result.InUse = true;

					_ConnectionsAll.Add(Result);
					_DbConnection2SqlConnection.Add(Result.DbConnection, Result);

					return Result;
				}
			}

			return null;
		}

		/// <summary>
		/// A DbConnection the pool does not know is ignored.
		/// </summary>
		public virtual void Close(DbConnection SqlConnection)
		{
			lock (_ConnectionsAll)
				if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
					Close(_DbConnection2SqlConnection[SqlConnection]);
		}

		/// <summary>
		/// Delock runs first and may queue the wrapper again, which is why the queue is rebuilt
		/// without it afterwards. Monitor locks are re-entrant, so the nested locks and the Close
		/// call from Delock for emergency wrappers do not block. Every exception is swallowed.
		/// </summary>
		private void Close(SqlConnection Connection)
		{
			lock (_ConnectionsAll)
				try
				{
					// On supprime tous les verroux éventuels.
					Delock(Connection.DbConnection);

					// On retire la connexion.
					_ConnectionsAll.Remove(Connection);
					_DbConnection2SqlConnection.Remove(Connection.DbConnection);
					// Une connexion fermée n'est plus disponible.
					SqlConnection[] Disponibles = _ConnectionsAvailable.ToArray();
					_ConnectionsAvailable.Clear();
					foreach (SqlConnection Disponible in Disponibles)
						if (Disponible != Connection)
							_ConnectionsAvailable.Enqueue(Disponible);
					Connection.InUse = false;
					Connection.DbConnection.Close();
				}
				catch
				{
				}
		}

		/// <summary>
		/// PrepareOriginalSqlConnection is raised before the schema load and OriginalSqlConnection
		/// after it, both only during first setup; NewSqlConnection is raised each time a
		/// connection is opened.
		/// </summary>
		public event OriginalSqlConnectionEventHandler OriginalSqlConnection;
		public event OriginalSqlConnectionEventHandler PrepareOriginalSqlConnection;
		public event NewSqlConnectionEventHandler NewSqlConnection;

		/// <summary>
		/// Handlers can cancel the connection, report the update flags back to the pool and set
		/// EmergencyDone.
		/// </summary>
		public class OriginalSqlConnectionEventArgs
		{
			public ProgressTraitment ConnectionTraitment;
			public DbConnection SqlConnection;
			public bool CancelConnection;
			public bool SGBDM_ConsideredUpdate = true;
			public bool SGBDM_Can_Be_Updated;
			public bool EmergencyAccepted;
			public bool EmergencyDone;
		}

		public delegate void OriginalSqlConnectionEventHandler(SqlConnectionsPool SqlPool, OriginalSqlConnectionEventArgs Args);
		public delegate void NewSqlConnectionEventHandler(SqlConnectionsPool SqlPool, DbConnection NewConnection);

		/// <summary>
		/// Does work only when the connection is Broken or Closed, which includes every new
		/// wrapper. It reopens the connection, saves its planner settings, runs the
		/// first-connection setup if one is pending, raises NewSqlConnection and stamps
		/// ConnectionDate. Exceptions propagate to GetConnection, which closes the wrapper.
		/// </summary>
		private void AssureConnectionIsOK(ProgressTraitment ConnectTraitment, SqlConnection Connection, bool EmergencyAccepted)
		{
			if (Connection.DbConnection.State == ConnectionState.Broken || Connection.DbConnection.State == ConnectionState.Closed)
			{
				// On fait une nouvelle connexion
				ConnectTraitment.Logs.Debug("Nouvelle connexion SQL sur «{0}»", _dbUrl.ToSecureString());

				// On reconnecte pour vérifier.
				try
				{
					Connection.DbConnection.Close();
				}
				catch { }
				// Open comes after the forced Close so a Broken connection starts from a closed
				// state.
				Connection.DbConnection.Open();
				Connection.SauveOptimisation();

				// First-connection setup, pending from construction or from CloseConnections until
				// a non-emergency connection completes it.
				if (_DoOriginalConnection)
				{
					if (Connection.DbConnection != null)
					{
						// Permet de détecté un SGBDM pas à jour.
						Version Version_a_avoir = null;
						Version Version_actuelle = null;

						try
						{
							// Only PostgreSQL servers get a version check; for other types both
							// versions stay null and no comparison is made.
							if (StringSQL.GetConnectionType(_dbUrl) == StringSQL.BaseType.PostgreSQL)
							{
								Version_a_avoir = LoadPack.PostgreSQL_Conseillee;

								string[] Version = Connection.DbConnection.ServerVersion.Split(new char[] { ' ', '.', ',', ';' });
								if (Version.Length > 3)
									Version_actuelle = new Version(Convert.ToInt32(Version[0]), Convert.ToInt32(Version[1]), Convert.ToInt32(Version[2]), Convert.ToInt32(Version[3]));
								else if (Version.Length > 2)
									Version_actuelle = new Version(Convert.ToInt32(Version[0]), Convert.ToInt32(Version[1]), Convert.ToInt32(Version[2]), 0);
								else if (Version.Length > 1)
									Version_actuelle = new Version(Convert.ToInt32(Version[0]), Convert.ToInt32(Version[1]), 0, 0);
							}
						}
						catch (Exception ex)
						{
							ConnectTraitment.Logs.Warning(ex, "Impossible de rétribuer la version du serveur SQL !");
						}

						// S'il y a eu une version de déterminé...
						if ((Version_a_avoir != null) && (Version_actuelle != null))
						{
							// Détermination de la taille de la base.
							try
							{
								// Counts rows of magasin with quarantaine = 0. Above 110000, and
								// when major or minor differs from the advised version, the older
								// advised version becomes the target; any failure of this query
								// also selects the older target.
								SQLDirectReader SQLReader = new SQLDirectReader(Connection.DbConnection, TypeQuery.Scalar, "SELECT count(*) FROM magasin where quarantaine = 0");
								SQLReader.DatasTraitment += (Reader, SqlDataResult) =>
								{
									// Si plus de 110 000 enregistrements (on considère que l'on a une grosse base)
									if ((Convert.ToInt64(SqlDataResult.ScalarResult) > 110000))
									{
										if ((Version_actuelle.Major != Version_a_avoir.Major) || (Version_actuelle.Minor != Version_a_avoir.Minor))
										{
											Version_a_avoir = LoadPack.PostgreSQL_Conseilleeold;
										}

									}
								};
								SQLReader.Execute(ConnectTraitment);
							}
							catch { Version_a_avoir = LoadPack.PostgreSQL_Conseilleeold; }

							// Si la version est trop vielle
							if (Version_a_avoir > Version_actuelle)
							{
								// Only cleared here. Its true value comes from field
								// initialization, CloseConnections, handlers or
								// SignalNoSGBDMUpdateWanted.
								_SGBDM_Ideal_Update = false;
							}
						}

						// Stored even when null, so SignalNoSGBDMUpdateWanted depends on a
						// PostgreSQL setup having filled _Version_A_Avoir.
						_Version_Actuelle = Version_actuelle;
						_Version_A_Avoir = Version_a_avoir;
					}
					else
					{
						_SGBDM_Ideal_Update = true;
					}

					// Args start with the pool's current view, so Prepare handlers see the version
					// result and can cancel before any state changes.
					OriginalSqlConnectionEventArgs OSCEA = new OriginalSqlConnectionEventArgs();
					OSCEA.ConnectionTraitment = ConnectTraitment;
					OSCEA.SqlConnection = Connection.DbConnection;
					OSCEA.SGBDM_ConsideredUpdate = _SGBDM_Ideal_Update;
					OSCEA.SGBDM_Can_Be_Updated = false;
					OSCEA.EmergencyAccepted = EmergencyAccepted;

					// Avant de lancer l'event, on démarre les états que l'on connait déjà.
					if (PrepareOriginalSqlConnection != null)
						PrepareOriginalSqlConnection(this, OSCEA);

					// Cancelling here throws before the state flags, the NUR or the schema are
					// touched; GetConnection then closes the wrapper and wraps the exception.
					if (OSCEA.CancelConnection)
						throw new CancelException(true);

					// Clears Initing and any earlier ConversionError once a connection reaches
					// setup.
					_State &= ~PoolerState.Initing;
					_State &= ~PoolerState.ConversionError;

					// Par défaut, pas de nur, désactive les verrous de tags.
					try
					{
						// A missing BDDNUR key is inserted with -1; a read or conversion error
						// leaves -2.
						_BDD_NUR = Convert.ToInt32(GetInternalDataValue(ConnectTraitment, Connection.DbConnection, InternalDataTypes.BddNUR, "-1"));
					}
					catch (Exception ex)
					{
						_BDD_NUR = -2;
						ConnectTraitment.Logs.Warning(ex, "Erreur au chargement du NUR de la base");
					}

					// Rechargement du schéma
					try
					{
						// On charge le schéma de la base.
						ReloadSchema(Connection.DbConnection);
					}
					catch
					{
						// With EmergencyAccepted the setup continues without a schema; otherwise
						// the error propagates and GetConnection closes the wrapper.
						if (!EmergencyAccepted)
							throw;
					}

					// Au tour des clients de modifier la base...
					if (OriginalSqlConnection != null)
					{
						// The handler's answers overwrite the pool's update flags and may mark
						// this connection as emergency.
						OriginalSqlConnection(this, OSCEA);
						Connection.Emergency = OSCEA.EmergencyDone;
						_SGBDM_Can_Be_updated = OSCEA.SGBDM_Can_Be_Updated;
						_SGBDM_Ideal_Update = OSCEA.SGBDM_ConsideredUpdate;

						if (OSCEA.CancelConnection)
							throw new CancelException(true);
					}

					// An emergency connection leaves the setup pending, so the next connection
					// opened runs it again.
					if (!Connection.Emergency)
						_DoOriginalConnection = false;
				}

				// Le client peut lancer un ordre avant utilisation de la connexion.
				if (NewSqlConnection != null)
					NewSqlConnection(this, Connection.DbConnection);

				// Age for the _TimeBeforeChecking probe counts from here.
				Connection.ConnectionDate = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Obtient une connexion SQL à utilisé.
		/// </summary>
		public DbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut)
		{
			return GetConnection(ConnectTraitment, TimeOut, false);
		}

		/// <returns>null si la connexion est impossible</returns>
		public virtual DbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut, bool EmergencyAccepted)
		{
			// Replaced so the Logs calls below always have an object.
			if (ConnectTraitment == null)
				ConnectTraitment = new ProgressTraitment();

			if (TimeOut == -1)
				TimeOut = 300000;

			using (ConnectTraitment.Logs.Do("Attente de connexion SQL"))
			{
				DateTime Start = DateTime.UtcNow;

				// On va chercher une connexion disponible
				while (true)
				{
					int CurrentTimeOut;

					// On vérifie qu'il n'y a pas de demande d'arret.
					if (ConnectTraitment != null)
						ConnectTraitment.CancelCheck();

					try
					{
						SqlConnection Connection = null;

						if (ConnectTraitment != null)
						{
							// Takes the pool lock with the full TimeOut on every pass, not the
							// time left.
							if (!ConnectTraitment.CancelableEnterMonitor(_PoolAccessSyncObj, TimeOut))
								throw new TimeoutException();
						}
						else
						{
							if (!Monitor.TryEnter(_PoolAccessSyncObj, TimeOut))
								throw new TimeoutException();
						}

						try
						{
							// Raised when no URL has been configured; the catch below wraps it
							// with the server name.
							if (_dbUrl.Host == "")
								throw new UEG_Exception(33554570);

							// Y'a-t'il une restauration/sauvegarde en cours ?
							SqlAccessLockContext LockingContext;
							// While a maintenance context is active, only the thread that owns it
							// may borrow connections; other threads skip the search and wait.
							lock (_LOCKING_CONTEXTS)
								LockingContext = _LOCKING_CONTEXT;

							// On n'accepte que les sollicitations de celui qui a demandé la condition.
							if (LockingContext == null || LockingContext.LockingThread == Thread.CurrentThread)
							{
								// On tente de chopper avec la connexion disponible
								if ((Connection = _FindAvailableConnection(ConnectTraitment.Logs)) != null)
								{
									// Initiator records the caller's stack only in debug mode, for
									// ConnectionsInfo.
									try
									{
										if (ULog.AppLog.DebugMode)
											Connection.Initiator = Environment.StackTrace;

										Connection.thread = Thread.CurrentThread;
										// Runs under _PoolAccessSyncObj, so the first-connection
										// setup runs on one thread at a time.
										AssureConnectionIsOK(ConnectTraitment, Connection, EmergencyAccepted);
										return Connection.DbConnection;
									}
									catch (Exception e) { Close(Connection); throw e; }
								}
							}
						}
						finally
						{
							// The pool lock is released before any wait, so Delock and other
							// callers can proceed.
							Monitor.Exit(_PoolAccessSyncObj);
						}

						// Sinon on attend un jeton.
						_PoolChangedEvent.Set();
					}
					catch (Exception e)
					{
						// On rajout la connexion à  l'erreur serveur pour que l'on sache qui plante.
						string ServerName = _dbUrl.Host;
						if (_dbUrl.Port > 0)
							ServerName = ServerName + ":" + _dbUrl.Port;

						// GetBaseIntegrity treats this error code anywhere in an exception chain
						// as a loss of integrity.
						throw new UEG_Exception(e, 16777251, ServerName);
					}

					// On laisse le temps de recevoir des demandes d'arret.
					int NoCancelTimeOut = _SeekCancelTimeOut;

					if (TimeOut != -1)
					{
						TimeSpan Duration = DateTime.UtcNow - Start;
						// Example: TimeOut 300000 with 299800 ms spent gives a 200 ms wait; with
						// 1000 ms spent the wait is capped at 500.
						CurrentTimeOut = TimeOut - (int)Duration.TotalMilliseconds;
						if (CurrentTimeOut <= 0)
							throw new TimeoutException();

						if (CurrentTimeOut > NoCancelTimeOut)
							CurrentTimeOut = NoCancelTimeOut;
					}
					else
						CurrentTimeOut = NoCancelTimeOut;

					// Returns early when a Delock or ReleaseExclusiveAccess signals the event.
					_PoolChangedEvent.WaitOne(CurrentTimeOut, false);
				}
			}
		}

		/// <summary>
		/// Null, unknown and already idle connections change nothing, though waiters are still
		/// signaled. Emergency connections are closed rather than queued.
		/// </summary>
		public void Delock(DbConnection Connection)
		{
			if (Connection == null)
				return;

			lock (_ConnectionsAll)
				if (_DbConnection2SqlConnection.ContainsKey(Connection))
				{
					SqlConnection ConnectionInPool = _DbConnection2SqlConnection[Connection];
					// The InUse check keeps a second Delock of the same connection from queueing
					// it twice.
					if (ConnectionInPool != null && ConnectionInPool.InUse)
					{
						ConnectionInPool.Initiator = "";
						ConnectionInPool.InUse = false;

						if (ConnectionInPool.Emergency)
						{
							Close(ConnectionInPool);
						}
						else
						{
							_ConnectionsAvailable.Enqueue(ConnectionInPool);
						}
					}
				}

			_PoolChangedEvent.Set();
		}

		/// <summary>
		/// Closes every connection, including borrowed ones, and forgets them, so a later Delock or
		/// Close of those finds nothing in the map. It then drops the schema, clears the UID,
		/// restores integrity and the update flags, and makes the next opened connection run the
		/// first-connection setup. Exceptions are swallowed.
		/// </summary>
		public void CloseConnections(ProgressTraitment closeTraitment)
		{
			lock (_PoolAccessSyncObj)
				try
				{
					lock (_ConnectionsAll)
					{
						if (_ConnectionsAll.Count > 0)
						{
							closeTraitment.Logs.Debug("Fermeture des liens SQL !");
							foreach (SqlConnection ConnectionInPool in _ConnectionsAll)
							{
								try
								{
									ConnectionInPool.DbConnection.Close();
								}
								catch
								{
								}
							}

							_ConnectionsAvailable.Clear();
							_DbConnection2SqlConnection.Clear();
							_ConnectionsAll.Clear();
						}
					}

					InvalidateSchema();
					_SetBaseUID("");
					SetBaseIntegrity(true);
					_SGBDM_Can_Be_updated = false;
					_SGBDM_Ideal_Update = true;
					_DoOriginalConnection = true;
				}
				catch
				{ }
		}

		/// <summary>
		/// Faire passer le nombre maximum de connexions simultanées.
		/// </summary>
		public int MaxConcurrentConnect
		{
			get { return _MaxConcurrentConnect; }

			// 0 means no limit in _FindAvailableConnection; lowering the limit closes nothing, it
			// only stops new wrappers from being created.
			set
			{
				lock (_ConnectionsAll)
					_MaxConcurrentConnect = value;
			}
		}
		/// <summary>
		/// With the default of 1, borrowers are served one at a time.
		/// </summary>
		private int _MaxConcurrentConnect = 1;
		/// <summary>
		/// Longest single wait, in ms, so waiting loops check for cancellation and deadlines at
		/// least this often.
		/// </summary>
		private int _SeekCancelTimeOut = 500;

		/// <summary>
		/// Obtient les informations sur les connexions actives.
		/// </summary>
		public List<SqlConnectionInfo> ConnectionsInfo
		{
			// Builds a new list of copies under the lock, so later pool changes do not affect it.
			get 
			{
				lock (_ConnectionsAll)
				{
					List<SqlConnectionInfo> ConnectionsInfo = new List<SqlConnectionInfo>();
					foreach (SqlConnection SqlCon in _ConnectionsAll)
						ConnectionsInfo.Add(new SqlConnectionInfo(SqlCon));

					return ConnectionsInfo;
				}	
			}
		}

		/// <summary>
		/// Obtient le nombre de connexions actives.
		/// </summary>
		public int NbActiveConnections { get { lock (_ConnectionsAll) return _ConnectionsAll.Count; } }

		/// <summary>
		/// Obtient le nombre de connexions en cours d'utilisation.
		/// </summary>
		public int NbUsedConnections { get { lock (_ConnectionsAll) return _ConnectionsAll.Count - _ConnectionsAvailable.Count; } }

		/// <summary>
		/// Cleared by ReloadSchema on connection-related failures and by SetReloadBaseTag; set by
		/// SetBaseIntegrity and CloseConnections.
		/// </summary>
		public bool IsBaseOkay { get { return _BaseIntegrityCheck; } }

		/// <summary>
		/// Informe le SGBDM sur la date du dernier backup.
		/// </summary>
		public DateTime LastBackup { get { return _BDD_LAST_BACKUP; } }

		/// <summary>
		/// Infrome le SGBDM sur la date du dernier restore.
		/// </summary>
		public DateTime LastRestore { get { return _BDD_LAST_RESTORE; } }

		/// <summary>
		/// Obtient le type de base de données qui gère cette base.
		/// </summary>
		public StringSQL.BaseType TypeBase { get { return StringSQL.GetConnectionType(_dbUrl); } }

		public PoolerState State { get { return _State; } }

		/// <summary>
		/// Informe le SGBDM sur le UID de la base (répertoire de dump)
		/// </summary>
		public string BDD_UID { get { return _BDD_UID; } }

		/// <summary>
		/// Informe le SGBDM sur le NUR de la base, cela permet de détecter les décalages
		/// entre les bases PostgreSQL. (Généralement sur l'importation Polaris)
		/// </summary>
		public int BDD_NUR { get { return _BDD_NUR; } }

		/// <summary>
		/// Signale comme vrai si la base a été marqué comme incohérente (par un des import/export bases, par exemple)
		/// et si une remise à jour doit se faire dès que cela sera possible! Les autres sites qui débutent ne le font
		/// pas, c'est à la charge du serveur!
		/// </summary>
		public bool NeedToDownloadFromParent
		{
			// True only when the stored tag is exactly "need-download", the value written by
			// SetReloadBaseTag.
			get
			{
				if (_BDD_UID == "need-download")
					return true;

				return false;
			}
		}

		/// <summary>
		/// Starts false; CloseConnections sets it and a completed non-emergency setup clears it.
		/// </summary>
		bool _DoOriginalConnection;

		readonly object _DbConnSyncObj = new object();

		/// <summary>
		/// Nested exclusive contexts; _LOCKING_CONTEXT mirrors the top entry, and the stack object
		/// is also the lock for both fields.
		/// </summary>
		Stack<SqlAccessLockContext> _LOCKING_CONTEXTS = new Stack<SqlAccessLockContext>();
		SqlAccessLockContext _LOCKING_CONTEXT;

		/// <summary>
		/// 0 and None when no exclusive context is active.
		/// </summary>
		public int ExclusiveLockProgress { get { lock (_LOCKING_CONTEXTS) return _LOCKING_CONTEXT != null ? _LOCKING_CONTEXT.LockProgress : 0; } }
		public SqlMaintenanceOperation ExclusiveLockReason { get { lock (_LOCKING_CONTEXTS) return _LOCKING_CONTEXT != null ? _LOCKING_CONTEXT.LockReason : SqlMaintenanceOperation.None; } }

		/// <summary>
		/// Vérouille tous les accès et ferme les connexions pour faire un backup ou restore en exclusivité!
		/// Un connexion SQL spéciale est utilisé pour bypasser le verrou, il s'agit de la SqlConnection passé en paramètre,
		/// si cette connexion est null, alors tout le monde en sera bloqué y compris soi-même.
		/// </summary>
		/// <param name="SqlConnection">Connexion SQL spéciale autorisé à passer outre le verrou.</param>
		/// <returns>Le contexte de verrouillage, vous pouvez vérifier l'avancement depuis ce contexte!</returns>
		public SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, DbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain)
		{
			return ObtainExclusiveAccess(LockTraitment, SqlConnection, Reason, Explain, -1);
		}

		/// <summary>
		/// Retries in slices until no context is active or the active one belongs to this thread,
		/// which allows nesting. The new context is then pushed and every pooled connection except
		/// the given one is closed, borrowed ones included. A null LockTraitment with TimeOut -1
		/// waits for the monitor without limit, and with TimeOut -1 the retry loop has no deadline.
		/// </summary>
		public SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, DbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain, int TimeOut)
		{
			SqlAccessLockContext NewContext = new SqlAccessLockContext(Reason, Explain);

			DateTime Start = DateTime.UtcNow;

			do
			{
				if (LockTraitment != null)
				{
					if (!LockTraitment.CancelableEnterMonitor(_PoolAccessSyncObj, TimeOut))
						throw new TimeoutException();
				}
				else if (TimeOut == -1)
				{
					Monitor.Enter(_PoolAccessSyncObj);
				}
				else
				{
					if (!Monitor.TryEnter(_PoolAccessSyncObj, TimeOut))
						throw new TimeoutException();
				}

				try
				{
					lock (_LOCKING_CONTEXTS)
					{
						if (_LOCKING_CONTEXT == null || _LOCKING_CONTEXT.LockingThread == Thread.CurrentThread)
						{
							_LOCKING_CONTEXTS.Push(NewContext);
							_LOCKING_CONTEXT = NewContext;

							// Poubelle - on ferme tout sauf la connexion de backup.
							foreach (SqlConnection SqlCon in _ConnectionsAll.ToArray())
								if (SqlCon.DbConnection != SqlConnection)
									Close(SqlCon);

							// Returned while still holding the locks; the finally below releases
							// the pool lock.
							return NewContext;
						}
					}
				}
				finally
				{
					Monitor.Exit(_PoolAccessSyncObj);
				}

				int CurrentTimeOut;
				int NoCancelTimeOut = _SeekCancelTimeOut;

				if (TimeOut != -1)
				{
					TimeSpan Duration = DateTime.UtcNow - Start;
					CurrentTimeOut = TimeOut - (int)Duration.TotalMilliseconds;
					if (CurrentTimeOut <= 0)
						throw new TimeoutException();

					if (CurrentTimeOut > NoCancelTimeOut)
						CurrentTimeOut = NoCancelTimeOut;
				}
				else
					CurrentTimeOut = NoCancelTimeOut;

				// Released early by ReleaseExclusiveAccess, which signals the event.
				_PoolChangedEvent.WaitOne(CurrentTimeOut, false);

			} while (true);
		}

		/// <summary>
		/// Pops the top context whatever the Context argument is, then exposes the next one or
		/// none. Throws when no context is active. Waiters are signaled so blocked borrowers retry.
		/// </summary>
		public void ReleaseExclusiveAccess(SqlAccessLockContext Context)
		{
			lock (_LOCKING_CONTEXTS)
			{
				if (_LOCKING_CONTEXTS.Count < 1)
					throw new Exception(LoadPack.Translate("Aucun de verrouillage en cours !"));

				_LOCKING_CONTEXTS.Pop();

				if (_LOCKING_CONTEXTS.Count > 0)
					_LOCKING_CONTEXT = _LOCKING_CONTEXTS.Peek();
				else
					_LOCKING_CONTEXT = null;
			}

			_PoolChangedEvent.Set();
		}

		/// <summary>
		/// Obtient les URL utilisés pour se connecter aux bases.
		/// </summary>
		public VNWURL DbURL
		{
			// Returns a clone, so callers cannot change the pool's URL without going through the
			// setter.
			get
			{
				lock (_PoolAccessSyncObj)
				{
					if (_dbUrl != null)
						return _dbUrl.Clone();

					return new VNWURL();
				}
			}

			// Changing the URL (compared by its string form), setting null or replacing an empty
			// host resets the pool first; the reset re-enters _PoolAccessSyncObj, which the
			// Monitor allows. Null is stored as an empty URL.
			set
			{
				lock (_PoolAccessSyncObj)
				{
					if (_dbUrl == null || value == null || _dbUrl.Host == "" || _dbUrl.ToString() != value.ToString())
					{
						CloseConnections(new ProgressTraitment());
						InvalidateSchema();
					}

					if (value == null)
						_dbUrl = new VNWURL();
					else
						_dbUrl = value;
				}
			}
		}
		private VNWURL _dbUrl = new VNWURL();

		/// <summary>
		/// Loaded on first use with a 10000 ms connection timeout, under the schema lock so
		/// concurrent readers share one load.
		/// </summary>
		public InfoTables BaseSchema
		{
			get
			{
				lock (_BaseSchemaSyncObject)
				{
					if (_BaseSchema == null)
						ReloadSchema(10000);

					return _BaseSchema;
				}
			}
		}

		InfoTables _BaseSchema;

		public void InvalidateSchema()
		{
			lock (_BaseSchemaSyncObject)
				_BaseSchema = null;
		}

		/// <summary>
		/// Invalidates first, so after a failure the schema stays null and the next BaseSchema read
		/// tries again. The error is always rethrown after the integrity check.
		/// </summary>
		public void ReloadSchema(DbConnection SqlConnection)
		{
			try
			{
				lock (_BaseSchemaSyncObject)
				{
					InvalidateSchema();
					_BaseSchema = InfoTables.GetShema(SqlConnection);
				}
			}
			catch (Exception e)
			{
				if (!GetBaseIntegrity(e, SqlConnection))
					SetBaseIntegrity(false);

				throw;
			}
		}

		/// <summary>
		/// Starts from the connection state: Broken or Closed gives false. Then it walks the
		/// InnerException chain; code 16777251 or a CancelException anywhere also gives false.
		/// Example: a UEG_Exception wrapping another whose code is 16777251 returns false even on
		/// an open connection.
		/// </summary>
		public bool GetBaseIntegrity(Exception ex, DbConnection SqlConnection)
		{
			Exception E = ex;

			bool BaseIntegrity = (SqlConnection.State & ConnectionState.Broken) != ConnectionState.Broken && SqlConnection.State != ConnectionState.Closed;

			while (E != null)
			{
				if (E is UEG_Exception)
				{
					if (((UEG_Exception)E).UError.IdErr == 16777251)
					{
						BaseIntegrity = false;
						break;
					}
				}
				else if (E is CancelException)
				{
					BaseIntegrity = false;
					break;
				}
				E = E.InnerException;
			}

			return BaseIntegrity;
		}

		public void ReloadSchema(int Timeout)
		{
			ReloadSchema(new ProgressTraitment(), Timeout);
		}

		/// <summary>
		/// Borrows a connection, reloads, and always gives the connection back in finally.
		/// </summary>
		public void ReloadSchema(ProgressTraitment LoadTraitment, int Timeout)
		{
			DbConnection SqlConnection = GetConnection(LoadTraitment, Timeout);

			try
			{
				ReloadSchema(SqlConnection);
			}
			finally
			{
				Delock(SqlConnection);
			}
		}

		/// <summary>
		/// Teste simplement la connexion sur cette base.
		/// </summary>
		public bool TestConnector(ProgressTraitment Traitment, DbConnection Connection)
		{
			bool IsOk = false;

			byte[] Random = new byte[8];
			RandomNumberGenerator rngCsp = RandomNumberGenerator.Create();

			rngCsp.GetBytes(Random);

			string Challenge = Convert.ToBase64String(Random);

			try
			{
				SQLDirectReader SQLReader = new SQLDirectReader(Connection, string.Format("SELECT '{0}'", Challenge));
				SQLReader.DatasTraitment += (Reader, SqlDataResult) =>
				{
					// On prend le premier!
					while (SqlDataResult.DataReader.Read())
					{
						if (SqlDataResult.DataReader.GetString(0) == Challenge)
							IsOk = true;
					}
				};
				SQLReader.Execute(Traitment);
			}
			catch { }

			return IsOk;
		}

		/// <summary>
		/// Matches lowercase substrings of the message; any match gives true.
		/// </summary>
		public bool IsSGBDMOverloaded(DbException e)
		{
			string Message = e.Message.ToLower();

			if (Message.Contains("timeout") || Message.Contains("deadlock") ||
				Message.Contains("could not read block") || Message.Contains("canceling statement due") ||
				Message.Contains("permission denied") || Message.Contains("invalid block"))
				return true;

			return false;
		}

		/// <summary>
		/// Only a DbException found in the chain by UEG_Exception.ContainsDbError is examined;
		/// otherwise the result is false.
		/// </summary>
		public bool IsSGBDMOverloaded(Exception e)
		{
			DbException DbEx = UEG_Exception.ContainsDbError(e);

			if (DbEx != null)
				return IsSGBDMOverloaded(DbEx);

			return false;
		}

		public void SignalNoSGBDMUpdateWanted(ProgressTraitment SignalTraitment, DbConnection SqlConnection)
		{
			// Stores "advised version/product version" under SGBDM_NO_UPDATE; _Version_A_Avoir
			// must be non-null, as after a PostgreSQL first setup.
			SetInternalDataValue(SignalTraitment, SqlConnection, InternalDataTypes.StopAskSGBDMUpdateAsk, _Version_A_Avoir.ToString() + "/" + LoadPack.ProductVersion.ToString());
			_SGBDM_Ideal_Update = true;
		}

		/// <summary>
		/// Sets or clears the UpdatingSGBDM flag in State.
		/// </summary>
		public void SignalSGBDMLockForUpdate(bool Block)
		{
			if (Block)
				_State |= PoolerState.UpdatingSGBDM;
			else
				_State &= ~PoolerState.UpdatingSGBDM;
		}

		public void SignalConversionError()
		{
			_State |= PoolerState.ConversionError;
		}

		/// <summary>
		/// Updates only the in-memory UID; ChangeBDDTag also persists it.
		/// </summary>
		public void _SetBaseUID(string BaseUID)
		{
			_BDD_UID = BaseUID;
		}

		/// <summary>
		/// Permet de savoir si une ressource Sql_XXX existe à l'aide d'une requête standard.
		/// </summary>
		public bool TestTable(ProgressTraitment TestTraitment, DbConnection SqlConnection, string TableName)
		{
			try
			{
				SQLDirectReader SqlReader = new SQLDirectReader(SqlConnection, "SELECT * FROM " + TableName + " LIMIT 1");
				SqlReader.Execute(TestTraitment);
			}
			catch (Exception e)
			{
				if (e.InnerException != null)
				{
					e = e.InnerException;

					DbException DbEx = e as DbException;
					if (DbEx != null)
					{
						if (StringSQL.GetSqlCommonError(DbEx) == StringSQL.SqlCommonError.TableAbsente)
							return false;
						else
							throw e;
					}
				}

				throw;
			}

			return true;
		}

		public void AssureInternalConfigTableExists(ProgressTraitment CheckTraitment, DbConnection SqlConnection)
		{
			lock (_InternalValueSyncObj)
			{
				// Tested in lower case; PostgreSQL folds the unquoted name in the CREATE below to
				// the same case.
				if (!TestTable(CheckTraitment, SqlConnection, "internaldatas"))
				{
					SQLDirectReader SqlReader = new SQLDirectReader(SqlConnection, "", new SQLQuery(0, TypeQuery.NonQuery, "CREATE TABLE InternalDatas (data_name VARCHAR(255) NOT NULL, data_value VARCHAR(255) NOT NULL, PRIMARY KEY(data_name))"));
					SqlReader.Execute();
				}

				// Ensures both date keys exist, inserting defaults when missing, which also fills
				// the cached backup and restore dates.
				GetInternalDataValue(CheckTraitment, SqlConnection, InternalDataTypes.LastBackup, "2000-01-01 00:00:00");
				GetInternalDataValue(CheckTraitment, SqlConnection, InternalDataTypes.LastRestore, StringSQL.FormatSQLDateTime(DateTime.Now));
			}
		}

		/// <summary>
		/// Each value maps to the key stored in InternalDatas; renaming a key string would orphan
		/// the rows already saved.
		/// </summary>
		public enum InternalDataTypes
		{
			TagBase, StopAskSGBDMUpdateAsk, BddNUR, LastBackup, LastRestore, LastSyncBDD, LastSyncRepMap, CleanRepMap, UpgradeDb, PolarisBinaryDate, ParamRevision, FileRevision,
			PolarisMaj, ManagerParamsTag
		}

		/// <summary>
		/// ManagerParamsTag has no case and uses its enum name as the key.
		/// </summary>
		private string GetKeyFromInternalDataTypes(InternalDataTypes Type)
		{
			switch (Type)
			{
				case InternalDataTypes.TagBase:
					return "BDDTAG";
				case InternalDataTypes.StopAskSGBDMUpdateAsk:
					return "SGBDM_NO_UPDATE";
				case InternalDataTypes.BddNUR:
					return "BDDNUR";
				case InternalDataTypes.LastBackup:
					return "LAST_BACKUP";
				case InternalDataTypes.LastRestore:
					return "LAST_RESTORE";
				case InternalDataTypes.LastSyncBDD:
					return "LAST_SYNC";
				case InternalDataTypes.LastSyncRepMap:
					return "LAST_SYNC_REPMAP";
				case InternalDataTypes.CleanRepMap:
					return "CLEANED_REPMAP";
				case InternalDataTypes.UpgradeDb:
					return "UPGRADEDB";
				case InternalDataTypes.PolarisBinaryDate:
					return "POLARIS_BINARY_DATE";
				case InternalDataTypes.ParamRevision:
					return "PARAM_REVISION";
				case InternalDataTypes.FileRevision:
					return "FILE_REVISION";
				case InternalDataTypes.PolarisMaj:
					return "POLARIS_UPDATE";
				default:
					return Type.ToString();
			}
		}

		/// <summary>
		/// Only the two date keys are cached; other types pass through unchanged.
		/// </summary>
		private void _AffectCacheValues(InternalDataTypes Type, string Value)
		{
			switch (Type)
			{
				case InternalDataTypes.LastBackup:
					_BDD_LAST_BACKUP = StringSQL.FromSQLDateTime(Value);
					break;
				case InternalDataTypes.LastRestore:
					_BDD_LAST_RESTORE = StringSQL.FromSQLDateTime(Value);
					break;
			}
		}

		/// <summary>
		/// Reads the value; when the key is missing, the default is inserted (escaped with
		/// AddSlash) and returned, so a read can write. Either way the date caches are updated.
		/// </summary>
		public string GetInternalDataValue(ProgressTraitment GetTraitment, DbConnection SqlConnection, InternalDataTypes Type, string DefaultValue)
		{
			lock (_InternalValueSyncObj)
			{
				string KeyName = GetKeyFromInternalDataTypes(Type);

				// On interroge.
				SQLDirectReader Reader = new SQLDirectReader(SqlConnection, string.Format("SELECT data_value FROM InternalDatas WHERE data_name = '{0}'", KeyName));
				Reader.ContextReturnData = null;
				Reader.DatasTraitment += SQLDirectReader.ReadScalarDataTraitment;
				Reader.Execute(GetTraitment);

				// Si une valeur a été obtenue, on la retourne.
				if (Reader.ContextReturnData != null)
				{
					string Result = Convert.ToString(Reader.ContextReturnData);
					_AffectCacheValues(Type, Result);
					return Result;
				}

				// On ajoute la valeur par défaut.
				SQLDirectReader WriteReader = new SQLDirectReader(SqlConnection, new SQLQuery(0, TypeQuery.NonQuery, string.Format("INSERT INTO InternalDatas (data_name, data_value) VALUES ('{0}', '{1}')", KeyName, StringSQL.AddSlash(DefaultValue))));
				WriteReader.Execute(GetTraitment);
				_AffectCacheValues(Type, DefaultValue);
				return DefaultValue;
			}
		}


		/// <summary>
		/// Reads with Value as the default: a missing key is inserted with Value, the read returns
		/// Value, and the method returns early. Example: setting BDDTAG to "x" with no row inserts
		/// "x" with no UPDATE. An existing different value is updated.
		/// </summary>
		public void SetInternalDataValue(ProgressTraitment SetTraitment, DbConnection SqlConnection, InternalDataTypes Type, string Value)
		{
			lock (_InternalValueSyncObj)
			{
				// On interroge.
				if (GetInternalDataValue(SetTraitment, SqlConnection, Type, Value) == Value)
					return;

				// On modifie la valeur cible.
				SQLDirectReader SqlReader = new SQLDirectReader(SqlConnection, new SQLQuery(0, TypeQuery.NonQuery, string.Format("UPDATE InternalDatas SET data_value = '{1}' WHERE data_name = '{0}'", GetKeyFromInternalDataTypes(Type), StringSQL.AddSlash(Value))));
				SqlReader.Execute(SetTraitment);
				_AffectCacheValues(Type, Value);
			}
		}
		/// <summary>
		/// Upserts the file's version into tableversion; ON CONFLICT needs a unique key on
		/// nomtable.
		/// </summary>
		public void ForceRemiseAJour(ProgressTraitment SetTraitment, DbConnection SqlConnection, string NomFichier, decimal version)
		{
			lock (_InternalValueSyncObj)
			{
				// On modifie la valeur cible.
				SQLDirectReader SqlReader = new SQLDirectReader(SqlConnection, new SQLQuery(0, TypeQuery.NonQuery, string.Format("INSERT INTO tableversion (nomtable, version) values('{0}', {1}) ON CONFLICT (nomtable) DO UPDATE SET version = {1}", StringSQL.AddSlash(NomFichier), StringSQL.FormatSQLDecimal(version))));
				SqlReader.Execute(SetTraitment);
			}
		}

		/// <summary>
		/// Persists first, then updates the cached UID, so the cache only changes after a
		/// successful write.
		/// </summary>
		public void ChangeBDDTag(ProgressTraitment ChangeTraitment, DbConnection SqlConnection, string NewTag)
		{
			// On renseigne le tag de la base.
			SetInternalDataValue(ChangeTraitment, SqlConnection, InternalDataTypes.TagBase, NewTag);
			// Dès lors on peut encore réinitialiser.
			_SetBaseUID(NewTag);
		}

		/// <summary>
		/// Makes NeedToDownloadFromParent true and marks the base as not okay.
		/// </summary>
		public void SetReloadBaseTag(ProgressTraitment ChangeTraitment, DbConnection SqlConnection)
		{
			ChangeBDDTag(ChangeTraitment, SqlConnection, "need-download");
			_BaseIntegrityCheck = false;
		}

		public void SetBaseIntegrity(bool baseIntegrity)
		{
			_BaseIntegrityCheck = baseIntegrity;
		}

		/// <summary>
		/// Looks up the wrapper under the pool lock but runs the SET commands outside it; an
		/// unknown connection is ignored. The settings apply to this session only.
		/// </summary>
		public void SetOptimisation(DbConnection SqlConnection, int geqo_threshold, int join_collapse_limit, int from_collapse_limit)
		{
			SqlConnection SqlConn = null;

			lock (_ConnectionsAll)
				if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
				{
					SqlConn = _DbConnection2SqlConnection[SqlConnection];
				}

			if (SqlConn != null)
				SqlConn.SetOptimisation(geqo_threshold, join_collapse_limit, from_collapse_limit);
		}

		/// <summary>
		/// Restores the values saved when the connection was opened; an unknown connection is
		/// ignored.
		/// </summary>
		public void RestaureOptimisation(DbConnection SqlConnection)
		{
			SqlConnection SqlConn = null;

			lock (_ConnectionsAll)
				if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
				{
					SqlConn = _DbConnection2SqlConnection[SqlConnection];
				}

			if (SqlConn != null)
				SqlConn.RestaureOptimisation();
		}
	}
}
