using System;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Une erreur du produit : son numéro et ses arguments. Les textes des numéros ne sont pas dans
	/// ce dépôt.
	/// </summary>
	public class UError
	{
		public readonly int IdErr;
		public readonly object[] Args;

		public UError(int IdErr, object[] Args)
		{
			this.IdErr = IdErr;
			this.Args = Args;
		}

		public override string ToString()
		{
			return string.Format("Erreur {0} [{1}]", IdErr, string.Join(", ", Args));
		}
	}
}
