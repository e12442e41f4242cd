using System;

namespace NetworkLayer
{
	/// <summary>
	/// L'adresse d'une base, sous la forme postgresql://utilisateur:motdepasse@hôte:port/base.
	/// </summary>
	public class VNWURL
	{
		readonly string _Url;

		public readonly string Scheme = "";
		public readonly string User = "";
		public readonly string Password = "";
		public readonly string Host = "";
		/// <summary>
		/// 0 quand l'URL ne donne pas de port.
		/// </summary>
		public readonly int Port;
		public readonly string Base = "";

		/// <summary>
		/// Une adresse vide : Host vaut "".
		/// </summary>
		public VNWURL() : this("")
		{
		}

		public VNWURL(string Url)
		{
			_Url = Url;
			if (Url == "")
				return;

			Uri Adresse = new Uri(Url);
			Scheme = Adresse.Scheme;
			Host = Adresse.Host;
			Port = Adresse.Port > 0 ? Adresse.Port : 0;
			Base = Uri.UnescapeDataString(Adresse.AbsolutePath.Trim('/'));

			string[] Info = Adresse.UserInfo.Split(new char[] { ':' }, 2);
			User = Uri.UnescapeDataString(Info[0]);
			if (Info.Length > 1)
				Password = Uri.UnescapeDataString(Info[1]);
		}

		public VNWURL Clone()
		{
			return new VNWURL(_Url);
		}

		public override string ToString()
		{
			return _Url;
		}

		/// <summary>
		/// L'adresse sans le mot de passe, pour le journal.
		/// </summary>
		public string ToSecureString()
		{
			if (Host == "")
				return "";

			return string.Format("{0}://{1}@{2}{3}/{4}", Scheme, User, Host, Port > 0 ? ":" + Port : "", Base);
		}
	}
}
