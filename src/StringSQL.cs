using System;
using System.Data.Common;
using System.Globalization;

using Npgsql;
using NetworkLayer;

namespace RepGestionSQL
{
	/// <summary>
	/// Les connexions selon l'URL de la base, et les formes des valeurs dans le SQL.
	/// </summary>
	public static class StringSQL
	{
		public enum BaseType
		{
			Inconnue,
			PostgreSQL
		}

		public enum SqlCommonError
		{
			Autre,
			TableAbsente
		}

		const string _SQLDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

		public static BaseType GetConnectionType(VNWURL Url)
		{
			if (Url.Scheme == "postgresql" || Url.Scheme == "postgres")
				return BaseType.PostgreSQL;

			return BaseType.Inconnue;
		}

		/// <summary>
		/// Une connexion fermée à la base de l'URL, sans le pool de Npgsql : SqlConnectionsPool est
		/// le pool, et une connexion qu'il ferme termine sa session sur le serveur.
		/// </summary>
		public static DbConnection CreateConnection(VNWURL Url)
		{
			NpgsqlConnectionStringBuilder Builder = new NpgsqlConnectionStringBuilder();
			Builder.Host = Url.Host;
			if (Url.Port > 0)
				Builder.Port = Url.Port;
			Builder.Username = Url.User;
			Builder.Password = Url.Password;
			Builder.Database = Url.Base;
			Builder.Pooling = false;

			return new NpgsqlConnection(Builder.ConnectionString);
		}

		public static SqlCommonError GetSqlCommonError(DbException E)
		{
			if (E.SqlState == "42P01")
				return SqlCommonError.TableAbsente;

			return SqlCommonError.Autre;
		}

		public static string FormatSQLDateTime(DateTime Date)
		{
			return Date.ToString(_SQLDateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime FromSQLDateTime(string Value)
		{
			return DateTime.ParseExact(Value, _SQLDateTimeFormat, CultureInfo.InvariantCulture);
		}

		public static string FormatSQLDecimal(decimal Value)
		{
			return Value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Rend Value sûre entre '...' (standard_conforming_strings actif) : l'apostrophe est doublée.
		/// </summary>
		public static string AddSlash(string Value)
		{
			return Value.Replace("'", "''");
		}
	}
}
