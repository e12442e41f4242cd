using System;
using System.Threading;

namespace RepGestionSQL
{
	public enum SqlMaintenanceOperation
	{
		None,
		Backup,
		Restore
	}

	/// <summary>
	/// Un verrou d'accès exclusif à la base : qui le tient, pourquoi et où il en est.
	/// </summary>
	public class SqlAccessLockContext
	{
		public readonly Thread LockingThread = Thread.CurrentThread;
		public readonly SqlMaintenanceOperation LockReason;
		public readonly string Explain;
		/// <summary>
		/// Avancement, tenu à jour par le détenteur du verrou.
		/// </summary>
		public int LockProgress;

		public SqlAccessLockContext(SqlMaintenanceOperation Reason, string Explain)
		{
			LockReason = Reason;
			this.Explain = Explain;
		}
	}
}
