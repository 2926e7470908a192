namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
    using Galdabex.Lansario.Framework.ComIpManager;
    using Galdabex.Lansario.Framework.Common;
    using Galdabex.Lansario.Framework.Common.Events;
    using Galdabex.Lansario.Framework.CommTransferObjectData;
    using Galdabex.Lansario.Framework.ExceptionHandling;
    using Galdabex.Lansario.Framework.Logger;
    using Galdabex.Lansario.Framework.LacbusPcMessage;
   
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        #region événements
        /// <summary>
        /// Gestion de l'événement de connexion au service d'entrés des sorites distantes
        /// </summary>
        /// <param name="sender">message qui correspond au demande de connexion</param>
        /// <param name="pl">objet de type plConnected qui contiens les informations nécéssaires</param>
        private void ComIpManagerOnS500ConnectionEvent(object sender, GenericEventArgs<PlConnectedObject> pl)
        {
            lock (this.m_PlConnectedDicLock)
            {
                // Equipment is identified by its endpoint, so a second connection event from an
                // endpoint already listed adds nothing.
                PlConnectedObject plCon = this.FindPlConnectedByEndPointTele(pl.Data.EndPoint);
                EventLogComplements logComplements = new EventLogComplements();

                logComplements.StationNumber = pl.Data.PlAddress.ToString();
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("Connection from equipment n°{0} at address: {1}", 0, pl.Data.EndPoint), "DebugFile", SeverityLevel.Verbose, logComplements);

                if (plCon == null)
                {
                    // The event's own object is stored and is later found again by endpoint on
                    // disconnection.
                    this.PlConnectedListTele.Add(pl.Data);
                }
            }
        }

        /// <summary>
        /// Gestion de l'événement de déconnexion au service d'entrés des sorites distantes
        /// </summary>
        /// <param name="sender">message qui correspond au demande de déconnexion</param>
        /// <param name="pl">objet de type plConnected qui contiens les informations nécéssaires</param>
        private void ComIpManagerOnS500DisconnectionEvent(object sender, GenericEventArgs<PlConnectedObject> pl)
        {
            lock (this.m_PlConnectedDicLock)
            {
                PlConnectedObject plCon = this.FindPlConnectedByEndPointTele(pl.Data.EndPoint);
                EventLogComplements logComplements;
                if (plCon != null)
                {
                    logComplements = new EventLogComplements();
                    logComplements.StationNumber = plCon.PlAddress.ToString();
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDisconnection from equipment n°{0} at address: {1}", plCon.PlAddress.ToString(), pl.Data.EndPoint), "DebugFile", SeverityLevel.Verbose, logComplements);
                    // The stored instance is removed, not the event's object, because the two may
                    // be different objects with the same endpoint.
                    this._mPlConnectedListTele.Remove(plCon);
                }
                else
                {
                    // A disconnection from an unknown endpoint is only logged, using the address
                    // carried by the event.
                    logComplements = new EventLogComplements();
                    logComplements.StationNumber = pl.Data.PlAddress.ToString();
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDisconnection from equipment n°{0} at address: {1}", pl.Data.PlAddress.ToString(), pl.Data.EndPoint), "DebugFile", SeverityLevel.Verbose, logComplements);
                }
            }
        }


        /// <summary>
        /// Ajoute la commande au dictionnaire d'actions pour une station distante donnée
        /// </summary>
        /// <param name="siteLabel">Etiquette de la station distante sur laquelle on veut effectuer une action</param>
        /// <param name="orderToAdd">Action à effectuer sur la station distante</param>
        /// <returns>true si la commande est correctement appliquée
        ///          false si la commande n'a pas pu être appliquée</returns>
        private bool AddActionsDictionary(string siteLabel, ComIpTransfertObject orderToAdd)
        {
            bool retour = false;

            //Exclusion de la fonction de modèle pour une meilleure performance
            lock (this.m_lock)
            {
                //l'objet du dictionnaire est mis à lock
                lock (this.m_ComIpManager.m_ActionDictionnaryDicLock)
                {
                    retour = false;
                    ActionPL actionPl = this.m_ComIpManager.GetActionFromSiteLabel(siteLabel);

                    if (actionPl != null)
                    {
                        if (actionPl.OrderList == null)
                        {
                            // An existing entry may carry a null list, so it is created here
                            // before m_OrderListLock guards the add.
                            actionPl.OrderList = new SynchronizedCollection<ComIpTransfertObject>();
                        }
                        //On passe alors à la mise à jour du dictionnaire.

                        lock (actionPl.m_OrderListLock)
                        {
                            if (orderToAdd.Priority == (int)PriorityCommunication.Acquittement)
                            {
                                // An acknowledgement is queued only when no other acknowledgement
                                // is already waiting in this site's list and the current action
                                // priority is zero or below. Otherwise it is dropped and only
                                // logged, so a site never holds two acknowledgements at once.
                                if (actionPl.OrderList.FirstOrDefault(x => x.Priority == (int)PriorityCommunication.Acquittement) == null && actionPl.PriorityCurrentAction <= 0)
                                {
                                    actionPl.PriorityCurrentAction = 0;
                                    actionPl.OrderList.Add(orderToAdd);
                                    actionPl.Date = DateTime.Now;
                                    // The result is true only for orders with no maintain time. An
                                    // order with a positive MinuteMaintainTime is still queued,
                                    // but the method returns false.
                                    retour = orderToAdd.MinuteMaintainTime <= 0;
                                }
                                else
                                {
                                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER,
                                      string.Format("{0}\tQuery request not taken into account for equipment: Another request is already running", siteLabel),
                                      "Equipement", SeverityLevel.Warning);
                                }
                            }
                            else
                            {
                                // Any order other than an acknowledgement is queued without a
                                // duplicate check, and it resets the current action priority to 0.
                                actionPl.PriorityCurrentAction = 0;
                                actionPl.OrderList.Add(orderToAdd);
                                actionPl.Date = DateTime.Now;
                                retour = orderToAdd.MinuteMaintainTime <= 0;
                            }
                        }
                    }
                    else
                    {
                        //Sinon, il faut créer l'objet pour l'ajouter au dictionnaire.
                        ActionPL act = new ActionPL(0, new SynchronizedCollection<ComIpTransfertObject>(), DateTime.Now);

                        act.OrderList.Add(orderToAdd);

                        //ajout de l'action pour un siteLabel donné 
                        //on est obligé d'appeler la méthode AddActionForSiteLabel() afin de pouvoir exécuter le réceptionneur d'automate PL.
                        this.m_ComIpManager.AddActionForSiteLabel(siteLabel, act);
                        // A newly created entry always reports true, whatever the order's
                        // MinuteMaintainTime, unlike the existing-entry branches above.
                        retour = true;
                    }
                }
            }

            return retour;
        }

        private void AddTimerStateDictionary(string SiteLabel, bool state)
        {
            // This sets or overwrites the running flag for the site. A repeated site label
            // replaces the earlier value.
            if (this.m_minuteMaintain_Running.ContainsKey(SiteLabel))
            {
                this.m_minuteMaintain_Running[SiteLabel] = state;
            }
            else
            {
                this.m_minuteMaintain_Running.Add(SiteLabel, state);
            }
        }
        private void AddDefaultPLDictionary(string SiteLabel, int linkNumber, bool isDefault)
        {
            // Reads and writes of m_Default_PL go through m_lockDefaultPls.
            lock (this.m_lockDefaultPls)
            {
                if (this.m_Default_PL.ContainsKey(SiteLabel))
                {
                    // Only link numbers 0 and 1 are handled. Any other value leaves the dictionary
                    // unchanged.
                    if (linkNumber == 0)
                    {
                        this.m_Default_PL[SiteLabel][0] = isDefault;
                    }
                    if (linkNumber == 1)
                    {
                        this.m_Default_PL[SiteLabel][1] = isDefault;
                    }
                }
                else
                {
                    if (linkNumber == 0)
                    {
                        // For a new site, the link that is not being reported starts with no
                        // fault. For example, link 1 with isDefault true gives { false, true }.
                        this.m_Default_PL.Add(SiteLabel, new bool[2] { isDefault, false });
                    }
                    if (linkNumber == 1)
                    {
                        this.m_Default_PL.Add(SiteLabel, new bool[2] { false, isDefault });
                    }
                }
            }
        }
        #endregion

        #region Méthodes

        /// <summary>
        /// La télégestion peut s'effectuer via PLTCP et PLRTU.
        /// Cette méthode permet d'envoyer une demande à la couche PL quelqu'elle soit.
        /// </summary>
        /// <param name="lacbusMsg">LACBUS message</param>
        /// <param name="PLinfos">The PLinfos.</param>
        /// <param name="errCode">The err code.</param>
        /// <returns></returns>
        private bool SendMessageTele(LacbusRtuMsg lacbusMsg, InitComIp PLinfos, out int errCode)
        {
            errCode = 0;

            // errCode stays 0 on both paths.
            if (PLinfos != null)
            {
                ComIpTransfertObject orderToAdd;

                orderToAdd = new ComIpTransfertObject(PLinfos.SiteLabel, (int)PlStateOrder.WaitingSendingDone, 0,
                              PLinfos,
                              null, lacbusMsg, TypeOfComIpTransfertObject.TypePlDirect, (int)PriorityCommunication.Normale);

                orderToAdd.ConsigneName = lacbusMsg.UiMsg.NodeName;
                orderToAdd.ConsigneValue = lacbusMsg.UiMsg.NodeValue;

                //ajout de la commande au dictionnaire d'actions
                this.AddActionsDictionary(PLinfos.SiteLabel, orderToAdd);

                int NbListenClient = 0;

                //compte le nombre de télégestion en cours
                lock (this.m_PLConnexionLock)
                {
                    // Each non-empty entry in m_PLConnexion counts as one remote management
                    // session in progress.
                    for (int i = 0; i < this.m_PLConnexion.Count(); i++)
                    {
                        if (!string.IsNullOrEmpty(this.m_PLConnexion[i]))
                        {
                            NbListenClient++;
                        }
                    }
                }

                //Si le nombre maximal de télégestion gérable simultanément n'est pas déjà attient par l'Ip Direct
                if (NbListenClient < this.MaxIpDirectTelegestionCnx)
                {
                    //Débloquage de la file d'attente
                    this.m_WaitSendingTele.Set();
                }

                // True means the order was queued, not that it was sent.
                return true;
            }

            // With no connection information, nothing is queued and the caller gets false.
            return false;

        }
        /// <summary>
        /// Ordonnancement qui vérifie la file d'attente et envoi une requête vers la couche LACBUS si les pré-requis sont remplis !!
        /// </summary>
        private void ScheduleTreatment()
        {
            while (this.State == AutomateState.RUNNING)
            {
                lock (this.m_PLConnexionLock)
                {
                    if (this.m_TeleGestionList.Count > 0)
                    {
                        // Only the first MaxIpDirectTelegestionCnx slots are scanned, which caps
                        // how many remote management sessions run at once.
                        for (int i = 0; i < this.MaxIpDirectTelegestionCnx; i++)
                        {
                            if (string.IsNullOrEmpty(this.m_PLConnexion[i]))
                            {
                                // The connection slot takes the first waiting request whose station
                                // holds no other slot, so a station never has two sessions at once,
                                // and that key is then removed. Both steps stay under
                                // m_PLConnexionLock so no other thread sees the request both
                                // waiting and assigned.
                                KeyValuePair<string, string> waiting = this.m_TeleGestionList.FirstOrDefault(x => !this.m_PLConnexion.Contains(x.Value));
                                if (waiting.Key == null)
                                {
                                    break;
                                }
                                this.m_PLConnexion[i] = waiting.Value;
                                this.m_TeleGestionList.Remove(waiting.Key);
                                // This wakes the worker bound to slot i. The send queue is then
                                // released again so the new session can pick up its pending
                                // orders.
                                this.m_ConnexionPLThEvents[i].Set();
                                this.m_WaitSendingTele.Set();
                                // Only one waiting request is dispatched per pass. Any others wait
                                // for the next loop turn.
                                break;
                            }
                        }
                    }
                }
                
                // This 1 ms pause keeps the polling loop from spinning a core. The loop ends as
                // soon as State is no longer RUNNING.
                Thread.Sleep(1);
            }
        }
        #endregion

    }
}
