using System;
using System.Data.Common;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Exception portant une erreur numérotée du produit ; son message montre le numéro et les
	/// arguments.
	/// </summary>
	public class UEG_Exception : Exception
	{
		public readonly UError UError;

		public UEG_Exception(int IdErr, params object[] Args) : this(null, IdErr, Args)
		{
		}

		public UEG_Exception(Exception Inner, int IdErr, params object[] Args) : this(new UError(IdErr, Args), Inner)
		{
		}

		UEG_Exception(UError Error, Exception Inner) : base(Error.ToString(), Inner)
		{
			UError = Error;
		}

		/// <summary>
		/// La première DbException de E et de ses exceptions internes, ou null.
		/// </summary>
		public static DbException ContainsDbError(Exception E)
		{
			while (E != null && !(E is DbException))
				E = E.InnerException;

			return (DbException)E;
		}
	}
}
