using System.Data.Common;

namespace RepGestionSQL
{
	/// <summary>
	/// Le résultat d'une requête, remis aux gestionnaires de DatasTraitment.
	/// </summary>
	public class SQLDataResult
	{
		/// <summary>
		/// La valeur d'une requête Scalar.
		/// </summary>
		public object ScalarResult;
		/// <summary>
		/// Les lignes d'une requête Reader, fermées après les gestionnaires.
		/// </summary>
		public DbDataReader DataReader;
	}
}
