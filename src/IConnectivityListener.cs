namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Told by the ConnectivityReceiver when the phone goes on or off line.
	/// </summary>
	public interface IConnectivityListener
	{
		void ConnectivityChanged (bool isAvailable);
	}
}
