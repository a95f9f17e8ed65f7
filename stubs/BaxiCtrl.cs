// Stand-in for baxi_dotnet, the vendor's .NET library for the port of a Baxi payment terminal, which
// no registry serves. Compiled into EMVLumo.dll; the Baxi part of TransactionDialog (TransactionDialogBaxi.cs) calls it.
// It simulates the terminal behind the port: Open starts it (ready after StartUpMs), Close stops it,
// a software update keeps it busy (not ready) for UpdateMs and then restarts it. One BaxiCtrl at a
// time can hold the port. After Dispose every call throws ObjectDisposedException.
using System;

namespace baxi_dotnet
{
	internal class BaxiCtrl : IDisposable
	{
		private const int StartUpMs = 300, UpdateMs = 1500;
		private static readonly object s_Lock = new object();
		private static BaxiCtrl s_PortOwner;
		private DateTime m_ReadyAt;
		private bool m_Disposed;

		public bool IsOpen { get { lock (s_Lock) { Check(); return s_PortOwner == this; } } }

		/// <returns>false when another BaxiCtrl holds the port.</returns>
		public bool Open()
		{
			lock (s_Lock)
			{
				Check();
				if (s_PortOwner == this) return true;
				if (s_PortOwner != null) return false;
				s_PortOwner = this;
				m_ReadyAt = DateTime.Now.AddMilliseconds(StartUpMs);
				return true;
			}
		}

		public void Close() { lock (s_Lock) { Check(); if (s_PortOwner == this) s_PortOwner = null; } }

		/// <summary>The port is open and the terminal has started and is not updating.</summary>
		public bool TerminalReady() { lock (s_Lock) { Check(); return s_PortOwner == this && DateTime.Now >= m_ReadyAt; } }

		/// <returns>true when the update started; only a ready terminal takes one.</returns>
		public bool SoftwareUpdate()
		{
			lock (s_Lock)
			{
				if (!TerminalReady()) return false;
				m_ReadyAt = DateTime.Now.AddMilliseconds(UpdateMs + StartUpMs);
				return true;
			}
		}

		public void Dispose() { lock (s_Lock) { if (s_PortOwner == this) s_PortOwner = null; m_Disposed = true; } }

		private void Check() { if (m_Disposed) throw new ObjectDisposedException("BaxiCtrl"); }
	}
}
