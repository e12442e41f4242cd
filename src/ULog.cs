using System;

namespace logger
{
	/// <summary>
	/// Journal de l'application : une ligne par message, avec son niveau, sur la sortie d'erreur.
	/// </summary>
	public class ULog
	{
		public static ULog AppLog = new ULog();

		/// <summary>
		/// Les messages de debug ne sont écrits qu'en mode debug.
		/// </summary>
		public bool DebugMode;

		public void Debug(string Format, params object[] Args)
		{
			if (DebugMode)
				_Write("DEBUG", string.Format(Format, Args));
		}

		public void Warning(string Format, params object[] Args)
		{
			_Write("WARNING", string.Format(Format, Args));
		}

		public void Warning(Exception Ex, string Message)
		{
			_Write("WARNING", Message + " : " + Ex);
		}

		/// <summary>
		/// Marque le début de l'action, et sa fin quand le résultat est libéré.
		/// </summary>
		public IDisposable Do(string Action)
		{
			Debug("Début : {0}", Action);
			return new FinAction(this, Action);
		}

		void _Write(string Level, string Message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, Level, Message);
		}

		class FinAction : IDisposable
		{
			readonly ULog _Log;
			readonly string _Action;

			public FinAction(ULog Log, string Action)
			{
				_Log = Log;
				_Action = Action;
			}

			public void Dispose()
			{
				_Log.Debug("Fin : {0}", _Action);
			}
		}
	}
}
