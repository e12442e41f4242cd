namespace RepGestionSQL
{
	public enum TypeQuery
	{
		Reader,
		Scalar,
		NonQuery
	}

	/// <summary>
	/// Une requête SQL et la façon de l'exécuter.
	/// </summary>
	public class SQLQuery
	{
		public readonly int Id;
		public readonly TypeQuery Type;
		public readonly string Sql;

		public SQLQuery(int Id, TypeQuery Type, string Sql)
		{
			this.Id = Id;
			this.Type = Type;
			this.Sql = Sql;
		}
	}
}
