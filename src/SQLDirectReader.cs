using System;
using System.Data.Common;

using TemplateObjet;
using LoadResources;

namespace RepGestionSQL
{
	public delegate void DatasTraitmentEventHandler(SQLDirectReader Reader, SQLDataResult Result);

	/// <summary>
	/// Exécute une requête sur la connexion donnée, puis remet son résultat à DatasTraitment.
	/// </summary>
	public class SQLDirectReader
	{
		readonly DbConnection _Connection;
		readonly string _Name;
		readonly SQLQuery _Query;

		public event DatasTraitmentEventHandler DatasTraitment;

		/// <summary>
		/// Libre aux gestionnaires de DatasTraitment d'y rendre une valeur.
		/// </summary>
		public object ContextReturnData;

		public SQLDirectReader(DbConnection Connection, string Sql) : this(Connection, TypeQuery.Reader, Sql)
		{
		}

		public SQLDirectReader(DbConnection Connection, TypeQuery Type, string Sql) : this(Connection, new SQLQuery(0, Type, Sql))
		{
		}

		public SQLDirectReader(DbConnection Connection, SQLQuery Query) : this(Connection, "", Query)
		{
		}

		/// <param name="Name">Nom de la requête, repris dans le message d'erreur.</param>
		public SQLDirectReader(DbConnection Connection, string Name, SQLQuery Query)
		{
			_Connection = Connection;
			_Name = Name;
			_Query = Query;
		}

		public void Execute()
		{
			Execute(null);
		}

		/// <summary>
		/// Une requête en échec est levée dans une exception dont la DbException est
		/// l'InnerException.
		/// </summary>
		public void Execute(ProgressTraitment Traitment)
		{
			if (Traitment != null)
				Traitment.CancelCheck();

			SQLDataResult Result = new SQLDataResult();

			using (DbCommand Command = _Connection.CreateCommand())
			{
				Command.CommandText = _Query.Sql;
				try
				{
					switch (_Query.Type)
					{
						case TypeQuery.Reader:
							Result.DataReader = Command.ExecuteReader();
							break;
						case TypeQuery.Scalar:
							Result.ScalarResult = Command.ExecuteScalar();
							break;
						default:
							Command.ExecuteNonQuery();
							break;
					}
				}
				catch (DbException e)
				{
					throw new Exception(string.Format(LoadPack.Translate("Echec de la requête SQL {0}« {1} »"), _Name, _Query.Sql), e);
				}

				try
				{
					if (DatasTraitment != null)
						DatasTraitment(this, Result);
				}
				finally
				{
					if (Result.DataReader != null)
						Result.DataReader.Close();
				}
			}
		}

		/// <summary>
		/// Met la première valeur de la première ligne dans Reader.ContextReturnData, qui reste
		/// null sans ligne.
		/// </summary>
		public static void ReadScalarDataTraitment(SQLDirectReader Reader, SQLDataResult Result)
		{
			if (Result.DataReader.Read())
				Reader.ContextReturnData = Result.DataReader.GetValue(0);
		}
	}
}
