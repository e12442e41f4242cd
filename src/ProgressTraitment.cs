using System;
using System.Threading;

using logger;
using RepCommon;

namespace TemplateObjet
{
	/// <summary>
	/// Le traitement en cours, transmis par chaque appelant : son journal et sa demande d'arrêt.
	/// </summary>
	public class ProgressTraitment
	{
		/// <summary>
		/// Attente maximale en ms entre deux vérifications de la demande d'arrêt.
		/// </summary>
		const int _CancelCheckPeriod = 100;

		volatile bool _Canceled;

		public ULog Logs = ULog.AppLog;

		/// <summary>
		/// Demande l'arrêt du traitement ; le prochain CancelCheck le signale.
		/// </summary>
		public void Cancel()
		{
			_Canceled = true;
		}

		public void CancelCheck()
		{
			if (_Canceled)
				throw new CancelException(true);
		}

		/// <summary>
		/// Comme Monitor.TryEnter (TimeOut en ms, -1 sans limite), en vérifiant la demande d'arrêt
		/// entre de courtes attentes.
		/// </summary>
		/// <returns>false une fois TimeOut passé.</returns>
		public bool CancelableEnterMonitor(object SyncObj, int TimeOut)
		{
			DateTime Start = DateTime.UtcNow;

			while (true)
			{
				CancelCheck();

				int Wait = _CancelCheckPeriod;
				if (TimeOut != -1)
				{
					int Left = TimeOut - (int)(DateTime.UtcNow - Start).TotalMilliseconds;
					if (Left < Wait)
						Wait = Math.Max(Left, 0);
				}

				if (Monitor.TryEnter(SyncObj, Wait))
					return true;

				if (TimeOut != -1 && (DateTime.UtcNow - Start).TotalMilliseconds >= TimeOut)
					return false;
			}
		}
	}
}
