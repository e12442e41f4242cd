using System;
using System.Data.Common;

using TemplateObjet;
using NetworkLayer;
using RepGestionSQL;

namespace Example
{
	/// <summary>
	/// La part d'un appelant du pool : l'URL, la préparation de la première connexion, puis ce
	/// qu'elle a lu. Un tag donné en argument est rangé avec ChangeBDDTag puis relu.
	/// </summary>
	static class Program
	{
		static void Main(string[] Args)
		{
			string Url = Environment.GetEnvironmentVariable("REPGESTIONSQL_URL") ?? "postgresql://postgres:postgres@localhost:5432/repgestionsql";
			ProgressTraitment Traitment = new ProgressTraitment();

			SqlConnectionsPool Pool = new SqlConnectionsPool();
			Pool.PrepareOriginalSqlConnection += (SqlPool, Event) => SqlPool.AssureInternalConfigTableExists(Event.ConnectionTraitment, Event.SqlConnection);
			Pool.DbURL = new VNWURL(Url);

			DbConnection Connection = Pool.GetConnection(Traitment);
			Console.WriteLine("Version_Actuelle: {0}", Pool.Version_Actuelle);
			Console.WriteLine("Version_A_Avoir: {0}", Pool.Version_A_Avoir);
			Console.WriteLine("Is_SGBDM_Updated: {0}", Pool.Is_SGBDM_Updated);
			Console.WriteLine("BDD_NUR: {0}", Pool.BDD_NUR);
			Console.WriteLine("Tables: {0}", Pool.BaseSchema.Count);

			if (Args.Length > 0)
			{
				Pool.ChangeBDDTag(Traitment, Connection, Args[0]);
				Console.WriteLine("TagBase: {0}", Pool.GetInternalDataValue(Traitment, Connection, SqlConnectionsPool.InternalDataTypes.TagBase, ""));
			}

			Console.WriteLine("TestConnector: {0}", Pool.TestConnector(Traitment, Connection));
			Console.WriteLine("NbActiveConnections: {0}", Pool.NbActiveConnections);
			Console.WriteLine("NbUsedConnections: {0}", Pool.NbUsedConnections);

			Pool.Delock(Connection);
			Pool.CloseConnections(Traitment);
		}
	}
}
