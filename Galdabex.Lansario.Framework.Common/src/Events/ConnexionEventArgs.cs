using System;

namespace Galdabex.Lansario.Framework.Common.Events
{
    /// <summary>
    /// Etat d'une connexion. Les composants nomment les mêmes états de plusieurs façons :
    /// ces noms ont la même valeur.
    /// </summary>
    public enum ConnexionState
    {
        CnxNok = 0,
        ConnexionError = CnxNok,
        Failure = CnxNok,
        CnxOk = 1,
        Connected = CnxOk,
        ConnexionEstablished = CnxOk,
        Opened = CnxOk,
        ConnectionClosed = 2
    }

    /// <summary>
    /// Changement d'état d'une connexion.
    /// </summary>
    public class ConnexionEventArgs : EventArgs
    {
        private readonly ConnexionState m_ConnexionState;

        public ConnexionEventArgs(ConnexionState state)
        {
            m_ConnexionState = state;
        }

        public ConnexionState ConnexionState
        {
            get { return m_ConnexionState; }
        }
    }
}
