namespace RepGestionSQL
{
	/// <summary>
	/// Marque le pool de connexions principal.
	/// </summary>
	public interface ISqlConnectionsPoolPrimaire
	{
	}
}
