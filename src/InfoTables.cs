using System;
using System.Collections.Generic;
using System.Data.Common;

namespace RepCommon
{
	/// <summary>
	/// Le schéma de la base : pour chaque table du schéma courant, le nom de ses colonnes.
	/// </summary>
	public class InfoTables : Dictionary<string, List<string>>
	{
		public static InfoTables GetShema(DbConnection SqlConnection)
		{
			InfoTables Result = new InfoTables();

			using (DbCommand Command = SqlConnection.CreateCommand())
			{
				Command.CommandText = "SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = current_schema() ORDER BY table_name, ordinal_position";
				using (DbDataReader Reader = Command.ExecuteReader())
					while (Reader.Read())
					{
						string Table = Reader.GetString(0);
						if (!Result.ContainsKey(Table))
							Result.Add(Table, new List<string>());

						Result[Table].Add(Reader.GetString(1));
					}
			}

			return Result;
		}
	}
}
