using System;

namespace LoadResources
{
	/// <summary>
	/// Réglages et textes du produit. Aucun pack de langue n'est livré : Translate rend le texte.
	/// </summary>
	public static class LoadPack
	{
		/// <summary>
		/// Version conseillée du serveur PostgreSQL.
		/// </summary>
		public static Version PostgreSQL_Conseillee = new Version(15, 0);
		/// <summary>
		/// Version conseillée pour une grosse base dont le serveur a un autre major.minor ; 9.5 est
		/// la plus ancienne qui connaît ON CONFLICT.
		/// </summary>
		public static Version PostgreSQL_Conseilleeold = new Version(9, 5);

		public static Version ProductVersion
		{
			get { return typeof(LoadPack).Assembly.GetName().Version; }
		}

		public static string Translate(string Text)
		{
			return Text;
		}
	}
}
