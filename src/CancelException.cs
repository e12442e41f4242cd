using System;

namespace RepCommon
{
	/// <summary>
	/// L'exception d'un traitement arrêté.
	/// </summary>
	public class CancelException : Exception
	{
		public readonly bool Volontaire;

		public CancelException(bool Volontaire)
		{
			this.Volontaire = Volontaire;
		}
	}
}
