#region

using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Threading;

#endregion

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        /// <summary>
        /// Methode to get PL order and send it 
        /// </summary>
        private void TeleGestion_DoWork(object obj)
        {
            // actionPL holds the action object of the site being served; it is set back to null on
            // each wake-up, so a value from an earlier site is never reused.
            ActionPL actionPL = null;
            // The thread start argument is the slot index. It selects this worker's entries in
            // m_ConnexionPLThEvents, m_PLConnexion and m_WaitStopDataTransfer, so a worker only
            // reads and clears its own slot. An argument that is not a boxed int throws here.
            int myTagretIndex = (int)obj;
            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, String.Format("TeleGestionThread Number {0} -> Starting", myTagretIndex), "DebugFile", SeverityLevel.ELEMENTARY);
            // The state is tested here and again after every wake-up, so a worker finishes the
            // site visit in progress before it can leave the loop.
            while (State == AutomateState.Working)
            {
                // Blocks until this slot's event is signalled. The state is tested again right
                // after waking, so a signal given while the service leaves Working ends the loop
                // instead of starting a site visit.
                m_ConnexionPLThEvents[myTagretIndex].WaitOne();
                // Leaving here skips the slot clearing below, so the slot keeps whatever address
                // it held.
                if (State != AutomateState.Working)
                    break;
                // Everything below, including clearing the slot and signalling m_WaitSendingTele,
                // is skipped when m_ComIpManager is null; the slot then keeps its address and the
                // worker goes back to waiting.
                if (m_ComIpManager != null)
                {
                    // The slot value is copied under the lock, so the rest of the pass works on a
                    // stable address even if another thread writes the slot meanwhile; it stays
                    // empty when the slot holds null or an empty string.
                    string PlSiteAddress = string.Empty;
                    // isLastOrder decides both when the order loop ends and whether the site's
                    // action is removed afterwards; starting false means a visit that runs no
                    // order ends in removal.
                    bool isLastOrder = false;
                    // m_PLConnexionLock guards the slot array; it is held only for the copy, not
                    // for the whole visit.
                    lock (m_PLConnexionLock)
                    {
                        if (!string.IsNullOrEmpty(m_PLConnexion[myTagretIndex]))
                        {
                            PlSiteAddress = m_PLConnexion[myTagretIndex];
                        }
                    }
                    // Both are reset each pass; if no registered entry matches the address,
                    // actionPL stays null, no order runs, and the slot is still cleared below.
                    InitComIp registereItem = null;
                    actionPL = null;
                    // An empty address skips the whole visit, including the action removal, but
                    // the slot is still cleared and m_WaitSendingTele still signalled.
                    if (!string.IsNullOrEmpty(PlSiteAddress))
                    {
                        if (m_ComIpManager != null)
                        { 
                            lock (m_RegisteredPLLock)
                            {
                                // The registered entry is matched by exact address; if several
                                // entries share it, FirstOrDefault takes the first, and its
                                // SiteLabel is the key for every later per-site lookup.
                                registereItem = m_RegisteredPL.FirstOrDefault(x => x.Address == PlSiteAddress);
                            }
                            if (registereItem != null)
                            {
                                // The manager maps the site label to the ActionPL that carries the
                                // pending orders, the order-list lock and PriorityCurrentAction
                                // for that site.
                                actionPL = m_ComIpManager.GetActionFromSiteLabel(registereItem.SiteLabel);
                            }
                        }
                        // With no action or a null order list, no order runs; isLastOrder is still
                        // false, so the removal below runs when a registered entry was found.
                        if (actionPL != null && actionPL.OrderList != null)
                        {
                            // isDmd is true when a MAINTENANCEMNT order is waiting; it lets such
                            // an order be chosen even while another order's priority is still
                            // recorded as current.
                            bool isDmd = false;
                            // DMO holds maintenance orders found in the list while a maintenance
                            // order runs; only the maintenance case uses it.
                            ComIpTransfertObject DMO = null;
                            // Both stream variables are shared by all orders of this site visit
                            // and passed by ref to StartRequest, link 0 using the first and link 1
                            // the second; only the maintenance case closes them.
                            System.Net.Security.SslStream SslStreamReceiver = null;
                            System.Net.Security.SslStream SslStreamReceiver2 = null;
                            // Each pass of this loop runs at most one order; the loop ends on an
                            // empty list, on a state change, or when isLastOrder is set from a
                            // request result.
                            do
                            {
                                lock (actionPL.m_OrderListLock)
                                {
                                    // The emptiness check and the later selection take the lock
                                    // separately, so the list may change in between; the selection
                                    // below copes with that by testing for null.
                                    if (actionPL.OrderList.Count == 0)
                                    {
                                        // This break leaves the do-while, not just the lock block,
                                        // so an empty list ends the visit with isLastOrder false
                                        // and the action is removed below.
                                        break;
                                    }
                                }

                                // Reset on every pass so only the order just run can end the loop
                                // through it.
                                isLastOrder = false;
                                // Stopping the service ends the loop between two orders; the
                                // orders left in the list are not run, and because isLastOrder is
                                // false the site's action is removed below.
                                if (State != AutomateState.Working)
                                    break;

                                lock (actionPL.m_OrderListLock)
                                {
                                    // Any MAINTENANCEMNT order in the list, whatever its position
                                    // or priority, sets isDmd.
                                    isDmd = actionPL.OrderList.FirstOrDefault(x => x.Type == TypeOfComIpTransfertObject.MAINTENANCEMNT) != null;
                                }
                                // The non-short-circuit | evaluates both operands. An order runs
                                // when no action is recorded as current (-1, or 0 once an order
                                // was added meanwhile) or when a maintenance order is pending.
                                if (actionPL.PriorityCurrentAction <= 0 | isDmd)
                                {
                                    // When the test above is false, no order is taken and the
                                    // do-while checks the list again straight away.
                                    ComIpTransfertObject actionToExecute = null;

                                    lock (actionPL.m_OrderListLock)
                                    {
                                        // OrderByDescending is a stable sort, so among orders of
                                        // equal priority the earliest in the list is taken.
                                        // Example: priorities 2, 5, 5 in list order give the first
                                        // of the two 5s.
                                        actionToExecute = actionPL.OrderList.OrderByDescending(x => x.Priority).FirstOrDefault();
                                    }

                                    // A null here means the list emptied between the checks; the
                                    // pass then does nothing and the loop tests the list again.
                                    if (actionToExecute != null)
                                    {
                                        // When the site has no m_Default_PL key,
                                        // AddDefaultPLDictionary is called with its label and the
                                        // order's link number; every case below indexes
                                        // m_Default_PL by the label without checking for the key.
                                        lock (m_lockDefaultPls)
                                        {
                                            if (!m_Default_PL.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                            {
                                                AddDefaultPLDictionary(actionToExecute.PLinfos.SiteLabel, actionToExecute.LinkNumber, false);
                                            }
                                        }
                                        // Here m_OrderListLock is taken inside m_lock; other code
                                        // that needs both keeps that nesting order to avoid a
                                        // lock-order deadlock.
                                        lock (m_lock)
                                        {
                                            // While this priority is above 0, a later pass only
                                            // takes an order if a maintenance order is pending;
                                            // every case resets it to -1 when it finishes.
                                            actionPL.PriorityCurrentAction = actionToExecute.Priority;
                                            // Every type except INTERROGATION_PL is taken off the
                                            // list before it runs; an INTERROGATION_PL order stays
                                            // in the list during its request and is removed
                                            // afterwards or in the branch that skips it.
                                            if (actionToExecute.Type != TypeOfComIpTransfertObject.INTERROGATION_PL)
                                            {
                                                lock (actionPL.m_OrderListLock)
                                                {
                                                    actionPL.OrderList.Remove(actionToExecute);
                                                }
                                            }
                                        }
                                        // Except for maintenance, each case resolves the
                                        // authentication flag, sends the request on link 0,
                                        // records and publishes the result, updates the delay
                                        // record, and repeats on link 1 when a second address
                                        // exists and link 0 gave true.
                                        switch (actionToExecute.Type)
                                        {
                                            // IPI
                                            case TypeOfComIpTransfertObject.INTERROGATION_PL:
                                                List<Framework.LacbusPcMessage.LacbusRtuMsg> returnedListRtuMsg2 = new List<Framework.LacbusPcMessage.LacbusRtuMsg>();
                                                if (m_ComIpManager != null)
                                                {
                                                    // The order's own Security setting wins, SecuredAuth
                                                    // is the fallback and false the default. Example:
                                                    // Security null and SecuredAuth true give true;
                                                    // Security false gives false whatever SecuredAuth
                                                    // holds.
                                                    bool? authWithCertificate = false;
                                                    if (actionToExecute.PLinfos.Security.HasValue)
                                                    {
                                                        authWithCertificate = actionToExecute.PLinfos.Security;
                                                    }
                                                    else
                                                    {
                                                        if (SecuredAuth.HasValue)
                                                            authWithCertificate = SecuredAuth;
                                                        else
                                                        {
                                                            authWithCertificate = false;
                                                        }
                                                    }

                                                    // Both start true. If no second link is tried,
                                                    // currentTryResult2 keeps that true, and the log
                                                    // test further down then depends on currentTryResult
                                                    // alone.
                                                    bool currentTryResult = true;
                                                    bool currentTryResult2 = true;

                                                    // No interrogation request is sent for a site that
                                                    // has an entry in m_minuteMaintain_Running; the else
                                                    // branch then drops the order.
                                                    if (!m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                    {
                                                        // The current link-0 value from m_Default_PL is
                                                        // passed in, and the Key of the returned pair
                                                        // becomes the new link-0 value; the Value is read
                                                        // later to set isLastOrder and to queue a follow-up
                                                        // interrogation.
                                                        KeyValuePair<bool, bool> result = m_ComIpManager.StartRequest(PlSiteAddress,
                                                            actionToExecute.PLinfos,
                                                            false,
                                                            true,
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                            AuthBySerialNumber,
                                                            actionToExecute.LinkNumber,
                                                            authWithCertificate,
                                                            CertificatPath,
                                                            CertificatPassword,
                                                            NbFrameTry,
                                                            true,
                                                            ref SslStreamReceiver);
                                                        currentTryResult = result.Key;
                                                        // Storing the flag and calling SendDefaultSupport
                                                        // under one lock keeps the stored and the published
                                                        // value in step for other threads that use
                                                        // m_lockDefaultPls.
                                                        lock (m_lockDefaultPls)
                                                        {
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                            SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                        lock (delayLock)
                                                        {
                                                            // For a site with delay records, the entry marked
                                                            // IsCurrentInterrogationLink is stamped and
                                                            // unmarked: a false result stores DateTime.Now, a
                                                            // true result stores DateTime.MinValue, and no entry
                                                            // stays marked. Without a marked entry nothing
                                                            // changes.
                                                            if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                            {
                                                                #region DelayManagment
                                                                if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                                {
                                                                    if (!currentTryResult)
                                                                    {
                                                                        delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;

                                                                    }
                                                                    else
                                                                    {
                                                                        delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                    }
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                                }
                                                                #endregion
                                                            }
                                                        }
                                                        int errCode = 0;// ne sert a rien ici 
                                                        // The second link is tried only when the site has a
                                                        // second address, the order is still on link 0 and
                                                        // link 0 gave true; in every other case
                                                        // SendDefaultPL publishes the link-0 result instead.
                                                        if (!string.IsNullOrEmpty(actionToExecute.PLinfos.IpAdress2))
                                                        {
                                                            if (actionToExecute.LinkNumber == 0 && currentTryResult)
                                                            {
                                                                // LinkNumber is changed on the order object itself,
                                                                // so anything that reads this order afterwards sees
                                                                // link 1.
                                                                actionToExecute.LinkNumber = 1;
                                                                // Same request as on link 0 but with the link-1 flag
                                                                // and the second stream; its Key is stored in slot 1
                                                                // and published both per link and per site, while
                                                                // its Value is not used.
                                                                KeyValuePair<bool, bool> result2 = m_ComIpManager.StartRequest(PlSiteAddress,
                                                                   actionToExecute.PLinfos,
                                                                   false,
                                                                   true,
                                                                   m_Default_PL[actionToExecute.PLinfos.SiteLabel][1],
                                                                   AuthBySerialNumber,
                                                                   actionToExecute.LinkNumber,
                                                                   authWithCertificate,
                                                                   CertificatPath,
                                                                   CertificatPassword,
                                                                   NbFrameTry,
                                                                   true,
                                                                   ref SslStreamReceiver2);
                                                                currentTryResult2 = result2.Key;
                                                                lock (m_lockDefaultPls)
                                                                {
                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1] = currentTryResult2;
                                                                    SendDefaultSupport(currentTryResult2, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                    SendDefaultPL(currentTryResult2, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                }
                                                                // Same stamping as for link 0, applied to whichever
                                                                // entry is marked at this point; if none is marked,
                                                                // nothing changes.
                                                                lock (delayLock)
                                                                {
                                                                    if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                    {
                                                                        #region DelayManagment
                                                                        if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                                        {
                                                                            if (!currentTryResult2)
                                                                            {
                                                                                delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;

                                                                            }
                                                                            else
                                                                            {
                                                                                delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                            }
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                                        }
                                                                        #endregion

                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                        }

                                                        // With a single address, currentTryResult2 keeps its
                                                        // initial true, so link 0 giving true is enough for
                                                        // the log line. With two addresses, a true link 0
                                                        // leads to the link-1 attempt and both must be true.
                                                        // A false link 0 never logs.
                                                        if (currentTryResult && currentTryResult2)
                                                        {

                                                            // InvariantCulture keeps the formatting of
                                                            // ConsigneValue independent of the machine's
                                                            // regional settings; the line goes to the
                                                            // "Equipement" log at INFO_CONSULTING level.
                                                            string alarmMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\tFailed to send setpoint [{1}] with value [{2}].", actionToExecute.StationSiteLabel, actionToExecute.ConsigneName, actionToExecute.ConsigneValue);
                                                            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, alarmMessage, "Equipement", SeverityLevel.INFO_CONSULTING);
                                                        }

                                                        if (m_ComIpManager != null)
                                                        {
                                                            // The action is looked up again from the manager by
                                                            // label instead of reusing actionPL; the Contains
                                                            // test makes the removal a no-op when the order is
                                                            // already gone from that list.
                                                            ActionPL regItem = m_ComIpManager.GetActionFromSiteLabel(actionToExecute.PLinfos.SiteLabel);
                                                            if (regItem != null && regItem.OrderList != null)
                                                            {
                                                                lock (regItem.m_OrderListLock)
                                                                {
                                                                    if (regItem.OrderList.Count > 0 && regItem.OrderList.Contains(actionToExecute))
                                                                    {
                                                                        regItem.OrderList.Remove(actionToExecute);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Only the Value of the link-0 result decides
                                                        // whether the order loop ends; the link-1 result has
                                                        // no say.
                                                        isLastOrder = result.Value;
                                                        lock (m_lock)
                                                        {
                                                            // Resetting to -1 lets the next pass take any order,
                                                            // not only maintenance ones.
                                                            actionPL.PriorityCurrentAction = -1;
                                                        }
                                                        // A true Value ends the order loop with the site's
                                                        // action kept, and a new PLIRequest for the same
                                                        // site is queued instead of being run on this worker
                                                        // thread.
                                                        if (result.Value)
                                                        {
                                                            System.Threading.ThreadPool.QueueUserWorkItem(x =>
                                                            {
                                                                // The work item sleeps on a thread-pool thread for
                                                                // m_WaitingTimeBetweenInterrogation times
                                                                // LOOPSLEEP_DURATION_1S before asking for the next
                                                                // interrogation, so this worker is free to serve its
                                                                // slot meanwhile.
                                                                System.Threading.Thread.Sleep(m_WaitingTimeBetweenInterrogation * LOOPSLEEP_DURATION_1S);
                                                                // PLIRequest is called with 0 whatever link this
                                                                // order last used; its error code lands in the
                                                                // captured errCode and is not read afterwards.
                                                                PLIRequest(actionToExecute.PLinfos.SiteLabel, 0, false, out errCode);
                                                            });
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Maintenance is running for this site, so the
                                                        // interrogation is dropped without a request and
                                                        // without touching m_Default_PL or the delay
                                                        // records; isLastOrder stays false and the loop
                                                        // moves on.
                                                        lock (actionPL.m_OrderListLock)
                                                        {
                                                            actionPL.OrderList.Remove(actionToExecute);
                                                        }
                                                        lock (m_lock)
                                                        {
                                                            actionPL.PriorityCurrentAction = -1;
                                                        }
                                                    }
                                                }

                                                break;

                                            // Exploitation
                                            case TypeOfComIpTransfertObject.EXPLOITATION:
                                                List<Framework.LacbusPcMessage.LacbusRtuMsg> returnedListRtuMsg = new List<Framework.LacbusPcMessage.LacbusRtuMsg>();
                                                if (m_ComIpManager != null)
                                                {
                                                    bool? authWithCertificate = false;
                                                    if (actionToExecute.PLinfos.Security.HasValue)
                                                    {
                                                        authWithCertificate = actionToExecute.PLinfos.Security;
                                                    }
                                                    else
                                                    {
                                                        if (SecuredAuth.HasValue)
                                                            authWithCertificate = SecuredAuth;
                                                        else
                                                        {
                                                            authWithCertificate = false;
                                                        }
                                                    }

                                                    // The false start value only survives if
                                                    // CanInterrogate passes and the request returns
                                                    // false.
                                                    bool currentTryResult = false;
                                                    // CanInterrogate is asked per address, link and
                                                    // site. When it refuses, no request is sent and the
                                                    // result is forced to true, so a refused attempt is
                                                    // published like a true result and can still lead to
                                                    // the link-1 attempt.
                                                    if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                    {
                                                        // StartExploitationRequest is called twice, first
                                                        // with the fourth argument true and then with false;
                                                        // only the second return value is kept.
                                                        currentTryResult = m_ComIpManager.StartExploitationRequest(PlSiteAddress,
                                                            actionToExecute.PLinfos, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                            true, actionToExecute.LinkNumber, AuthBySerialNumber, authWithCertificate, CertificatPath, CertificatPassword, NbFrameTry);
                                                        currentTryResult = m_ComIpManager.StartExploitationRequest(PlSiteAddress,
                                                            actionToExecute.PLinfos, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                            false, actionToExecute.LinkNumber, AuthBySerialNumber, authWithCertificate, CertificatPath, CertificatPassword, NbFrameTry);
                                                        // Only an attempt that was actually sent updates
                                                        // slot 0 and is published per link; a refused
                                                        // attempt leaves m_Default_PL as it was.
                                                        lock (m_lockDefaultPls)
                                                        {
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                            SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        currentTryResult = true;
                                                        LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                        // The refusal is logged with the address and passed
                                                        // to UpdateNoInterrogationDelay together with this
                                                        // service and the order.
                                                        UpdateNoInterrogationDelay(this, actionToExecute);
                                                    }
                                                    // The delay record is stamped after a refusal too,
                                                    // using the forced true, so the marked entry, if
                                                    // any, gets DateTime.MinValue.
                                                    lock (delayLock)
                                                    {
                                                        if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                        {
                                                            #region DelayManagment
                                                            if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                            {
                                                                if (!currentTryResult)
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;
                                                                }
                                                                else
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                }
                                                                delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                            }
                                                            #endregion


                                                        }
                                                    }
                                                    // Same second-link rule as in the other cases; since
                                                    // a refused link-0 attempt counts as true, a refusal
                                                    // on link 0 also leads to a try on link 1.
                                                    if (!string.IsNullOrEmpty(actionToExecute.PLinfos.IpAdress2))
                                                    {
                                                        if (actionToExecute.LinkNumber == 0 && currentTryResult)
                                                        {
                                                            // Setting link 1 before CanInterrogate makes the
                                                            // delay check apply to the second link rather than
                                                            // the first.
                                                            actionToExecute.LinkNumber = 1;
                                                            bool currentTryResult2 = false;
                                                            if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                            {
                                                                // authWithCertificate.Value is passed here; it
                                                                // cannot be null, because every branch that set it
                                                                // assigns a non-null value.
                                                                currentTryResult2 = m_ComIpManager.StartExploitationRequest(PlSiteAddress,
                                                                   actionToExecute.PLinfos, m_Default_PL[actionToExecute.PLinfos.SiteLabel][1],
                                                                    true, actionToExecute.LinkNumber, AuthBySerialNumber, authWithCertificate.Value, CertificatPath, CertificatPassword, NbFrameTry);
                                                                currentTryResult2 = m_ComIpManager.StartExploitationRequest(PlSiteAddress,
                                                                   actionToExecute.PLinfos, m_Default_PL[actionToExecute.PLinfos.SiteLabel][1],
                                                                    false, actionToExecute.LinkNumber, AuthBySerialNumber, authWithCertificate.Value, CertificatPath, CertificatPassword, NbFrameTry);
                                                                lock (m_lockDefaultPls)
                                                                {
                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1] = currentTryResult2;
                                                                    SendDefaultSupport(currentTryResult2, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                    SendDefaultPL(currentTryResult2, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A refused link-1 attempt also counts as true, but
                                                                // it neither updates slot 1 nor calls SendDefaultPL,
                                                                // so no site-level state is published for this
                                                                // order.
                                                                currentTryResult2 = true;

                                                                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                                UpdateNoInterrogationDelay(this, actionToExecute);
                                                            }
                                                            lock (delayLock)
                                                            {
                                                                if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                {
                                                                    #region DelayManagment
                                                                    if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                                    {
                                                                        if (!currentTryResult2)
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;
                                                                        }
                                                                        else
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                        }
                                                                        delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                                    }
                                                                    #endregion

                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Link 0 gave false or the order was already on link
                                                            // 1: the link-0 result is published at site level.
                                                            SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                    }

                                                    // The order was removed before the switch; the
                                                    // Contains test makes this a no-op unless the
                                                    // manager's list still holds the same object.
                                                    if (m_ComIpManager != null)
                                                    {
                                                        ActionPL regItem = m_ComIpManager.GetActionFromSiteLabel(actionToExecute.PLinfos.SiteLabel);
                                                        if (regItem != null && regItem.OrderList != null)
                                                        {
                                                            lock (regItem.m_OrderListLock)
                                                            {
                                                                if (regItem.OrderList.Count > 0 && regItem.OrderList.Contains(actionToExecute))
                                                                {
                                                                    regItem.OrderList.Remove(actionToExecute);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Reset even when m_ComIpManager is null;
                                                // isLastOrder stays false, so the loop goes on with
                                                // the next order.
                                                lock (m_lock)
                                                {
                                                    actionPL.PriorityCurrentAction = -1;
                                                }

                                                break;
                                            // CPL / Respfacchangements
                                            case TypeOfComIpTransfertObject.DMD:
                                                List<Framework.LacbusPcMessage.LacbusRtuMsg> returnedListRtuMsg3 = new List<Framework.LacbusPcMessage.LacbusRtuMsg>();
                                                if (m_ComIpManager != null)
                                                {
                                                    bool? authWithCertificate = false;
                                                    if (actionToExecute.PLinfos.Security.HasValue)
                                                    {
                                                        authWithCertificate = actionToExecute.PLinfos.Security;
                                                    }
                                                    else
                                                    {
                                                        if (SecuredAuth.HasValue)
                                                            authWithCertificate = SecuredAuth;
                                                        else
                                                        {
                                                            authWithCertificate = false;
                                                        }
                                                    }
                                                    // result starts as the default pair (false, false):
                                                    // if every attempt is refused, isLastOrder stays
                                                    // false and no follow-up interrogation is queued.
                                                    bool currentTryResult = false;
                                                    KeyValuePair<bool, bool> result = new KeyValuePair<bool, bool>();
                                                    // A refusal keeps result at its default, so its
                                                    // Value stays false unless the link-1 request runs.
                                                    if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                    {

                                                        // Same StartRequest as for INTERROGATION_PL except
                                                        // for the twelfth argument, which is false here.
                                                        result = m_ComIpManager.StartRequest(PlSiteAddress,
                                                            actionToExecute.PLinfos,
                                                            false,
                                                            true,
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                            AuthBySerialNumber,
                                                            actionToExecute.LinkNumber,
                                                            authWithCertificate,
                                                            CertificatPath,
                                                            CertificatPassword,
                                                            NbFrameTry,
                                                            false,
                                                            ref SslStreamReceiver);
                                                        currentTryResult = result.Key;
                                                        lock (m_lockDefaultPls)
                                                        {
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                            SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Forced true as in the other cases, which also
                                                        // allows the link-1 attempt below.
                                                        currentTryResult = true;
                                                        LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                        UpdateNoInterrogationDelay(this, actionToExecute);
                                                    }
                                                    lock (delayLock)
                                                    {
                                                        if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                        {
                                                            #region DelayManagment
                                                            if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                            {
                                                                if (!currentTryResult)
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;
                                                                }
                                                                else
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                }
                                                                delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                            }
                                                            #endregion
                                                        }
                                                    }
                                                    // errCode only receives the out value of the queued
                                                    // PLIRequest.
                                                    int errCode = 0;
                                                    if (!string.IsNullOrEmpty(actionToExecute.PLinfos.IpAdress2))
                                                    {
                                                        if (actionToExecute.LinkNumber == 0 && currentTryResult)
                                                        {
                                                            actionToExecute.LinkNumber = 1;
                                                            bool currentTryResult2 = false;
                                                            if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                            {
                                                                // The link-1 request overwrites result, so when it
                                                                // is sent, its Value, not link 0's, decides
                                                                // isLastOrder. Example: link 0 Value true and link 1
                                                                // Value false end with isLastOrder false and no
                                                                // queued PLIRequest.
                                                                result = m_ComIpManager.StartRequest(PlSiteAddress,
                                                                   actionToExecute.PLinfos,
                                                                   false,
                                                                   true,
                                                                   m_Default_PL[actionToExecute.PLinfos.SiteLabel][1],
                                                                    AuthBySerialNumber,
                                                                   actionToExecute.LinkNumber,
                                                                   authWithCertificate,
                                                                   CertificatPath,
                                                                   CertificatPassword,
                                                                   NbFrameTry,
                                                                   false,
                                                                   ref SslStreamReceiver2);
                                                                currentTryResult2 = result.Key;
                                                                lock (m_lockDefaultPls)
                                                                {
                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1] = currentTryResult2;
                                                                    SendDefaultSupport(currentTryResult2, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                    SendDefaultPL(currentTryResult2, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A refused link-1 attempt leaves result as link 0
                                                                // returned it, so link 0's Value is used below.
                                                                currentTryResult2 = true;
                                                                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                                UpdateNoInterrogationDelay(this, actionToExecute);
                                                            }
                                                            lock (delayLock)
                                                            {
                                                                if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                {
                                                                    #region DelayManagment
                                                                    if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                                    {
                                                                        if (!currentTryResult2)
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;

                                                                        }
                                                                        else
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                        }
                                                                        delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                                    }
                                                                    #endregion

                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                    }


                                                    if (m_ComIpManager != null)
                                                    {
                                                        ActionPL regItem = m_ComIpManager.GetActionFromSiteLabel(actionToExecute.PLinfos.SiteLabel);
                                                        if (regItem != null && regItem.OrderList != null)
                                                        {
                                                            lock (regItem.m_OrderListLock)
                                                            {
                                                                if (regItem.OrderList.Count > 0 && regItem.OrderList.Contains(actionToExecute))
                                                                {
                                                                    regItem.OrderList.Remove(actionToExecute);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // isLastOrder comes from the last StartRequest
                                                    // actually sent in this case, or stays false when
                                                    // none was sent.
                                                    isLastOrder = result.Value;
                                                    lock (m_lock)
                                                    {
                                                        actionPL.PriorityCurrentAction = -1;
                                                    }
                                                    // As in the interrogation case, a true Value ends
                                                    // the order loop, keeps the site's action and queues
                                                    // a delayed PLIRequest on the thread pool.
                                                    if (result.Value)
                                                    {
                                                        System.Threading.ThreadPool.QueueUserWorkItem(x =>
                                                        {
                                                            System.Threading.Thread.Sleep(m_WaitingTimeBetweenInterrogation * LOOPSLEEP_DURATION_1S);
                                                            PLIRequest(actionToExecute.PLinfos.SiteLabel, 0, false, out errCode);
                                                        });
                                                    }
                                                }

                                                break;

                                            // DMO
                                            case TypeOfComIpTransfertObject.MAINTENANCEMNT:
                                                {
                                                    // One-shot System.Threading.Timer: CheckStatus runs
                                                    // once with the site label after MinuteMaintainTime
                                                    // times LOOPSLEEP_DURATION_1S milliseconds, and
                                                    // Timeout.Infinite turns off repeats. With
                                                    // MinuteMaintainTime 0 the due time is 0 and the
                                                    // callback is scheduled at once; timer.Change below
                                                    // moves the due time.
                                                    Timer timer = new Timer(CheckStatus, actionToExecute.PLinfos.SiteLabel, actionToExecute.MinuteMaintainTime * LOOPSLEEP_DURATION_1S, Timeout.Infinite);
                                                    // minuteMaintain_Running is a field, not a local, so
                                                    // other code in the class shares it; it becomes true
                                                    // only for a positive MinuteMaintainTime and is
                                                    // handed to AddTimerStateDictionary.
                                                    minuteMaintain_Running = false;
                                                    if (actionToExecute.MinuteMaintainTime > 0)
                                                    {
                                                        minuteMaintain_Running = true;
                                                    }
                                                    // Start time of this maintenance order, used to work
                                                    // out how much of a merged order's duration is left;
                                                    // it is set once and never moved.
                                                    TimeSpan startSendMaintenanceRequestToPL = new TimeSpan(DateTime.Now.Ticks);
                                                    // isInScope is passed as the fourth StartRequest
                                                    // argument and is true on every pass.
                                                    bool isInScope = true;
                                                    // Set at the end of a pass once the maintenance has
                                                    // been stopped or ended; the next pass then
                                                    // publishes its own result, with or without a
                                                    // request, and leaves the loop.
                                                    bool mustLeveRequestMaintainLoop = false;
                                                    // Set when a zero-duration maintenance order shows
                                                    // up during the wait; from then on
                                                    // PLIAlarmAcknowledgement and PLISettingDate are
                                                    // cleared on the site's PL info before each request.
                                                    bool noNormalMaintenanceToExecute = false;
                                                    if (actionToExecute.PLinfos != null)
                                                    {
                                                        // Registers the running state for the label; the
                                                        // loop below only starts if m_minuteMaintain_Running
                                                        // then holds the label.
                                                        AddTimerStateDictionary(actionToExecute.PLinfos.SiteLabel, minuteMaintain_Running);
                                                        List<Framework.LacbusPcMessage.LacbusRtuMsg> returnedListRtuMsg4 = new List<Framework.LacbusPcMessage.LacbusRtuMsg>();
                                                        if (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                        {
                                                            // The loop runs while the site stays in
                                                            // m_minuteMaintain_Running or m_isStopDmd is false;
                                                            // besides this test becoming false, it ends through
                                                            // the breaks below.
                                                            while (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel) || !m_isStopDmd)
                                                            {
                                                                // Reset each pass; it stays false when no request is
                                                                // sent, and that false is what a leaving pass
                                                                // publishes.
                                                                bool currentTryResult = false;
                                                                if (m_ComIpManager != null)
                                                                {
                                                                    // No request is sent for a zero-duration order or
                                                                    // once the site's entry is gone; such a pass only
                                                                    // runs the checks below.
                                                                    if (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel) && actionToExecute.MinuteMaintainTime != 0)
                                                                    {
                                                                        bool? authWithCertificate = false;
                                                                        if (actionToExecute.PLinfos.Security.HasValue)
                                                                        {
                                                                            authWithCertificate = actionToExecute.PLinfos.Security;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (SecuredAuth.HasValue)
                                                                                authWithCertificate = SecuredAuth;
                                                                            else
                                                                            {
                                                                                authWithCertificate = false;
                                                                            }
                                                                        }
                                                                        // The current stop flag is copied into the manager
                                                                        // before every request.
                                                                        m_ComIpManager.m_StopDmd = m_isStopDmd;
                                                                        if(noNormalMaintenanceToExecute)
                                                                        {
                                                                            actionToExecute.PLinfos.PLIAlarmAcknowledgement = false;
                                                                            actionToExecute.PLinfos.PLISettingDate = false;
                                                                        }


                                                                        // The third argument is true only while this site's
                                                                        // entry says running and no stop is requested, so a
                                                                        // pass after a stop or an end sends the request with
                                                                        // it false. The same stream variable is reused
                                                                        // across passes.
                                                                        currentTryResult = m_ComIpManager.StartRequest(PlSiteAddress,
                                                                            actionToExecute.PLinfos,
                                                                            m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] && !m_isStopDmd,
                                                                            isInScope,
                                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                                            AuthBySerialNumber,
                                                                            actionToExecute.LinkNumber,
                                                                            authWithCertificate,
                                                                            CertificatPath,
                                                                            CertificatPassword,
                                                                            NbFrameTry,
                                                                            false,
                                                                            ref SslStreamReceiver).Key;
                                                                        // Slot 0 is stored without publishing here;
                                                                        // publishing happens on the link-1 branch, in the
                                                                        // leave branches, or when the stored value is true.
                                                                        lock (m_lockDefaultPls)
                                                                        {
                                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                                        }

                                                                        // Since LinkNumber is changed to 1 on the order,
                                                                        // this branch runs at most once per maintenance
                                                                        // order; later passes send their first request on
                                                                        // link 1 while still reading and storing slot 0.
                                                                        if (!string.IsNullOrEmpty(actionToExecute.PLinfos.IpAdress2))
                                                                        {
                                                                            if (actionToExecute.LinkNumber == 0 && currentTryResult)
                                                                            {
                                                                                //The Telemaintenance request keep the original number of retries at each iteration, the retries counter needs to be restored at each iteration on Gprs2
                                                                                timer.Change(actionToExecute.MinuteMaintainTime * LOOPSLEEP_DURATION_1S, Timeout.Infinite);
                                                                                actionToExecute.LinkNumber = 1;
                                                                                // Link-1 request with the same running and scope
                                                                                // arguments, the second stream and slot 1; its
                                                                                // result is stored and published per link and per
                                                                                // site.
                                                                                bool currentTryResult2 = m_ComIpManager.StartRequest(PlSiteAddress,
                                                                                    actionToExecute.PLinfos,
                                                                                    m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] && !m_isStopDmd,
                                                                                    isInScope,
                                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1],
                                                                                     AuthBySerialNumber,
                                                                                    actionToExecute.LinkNumber,
                                                                                    authWithCertificate,
                                                                                    CertificatPath,
                                                                                    CertificatPassword,
                                                                                    NbFrameTry,
                                                                                    false,
                                                                                    ref SslStreamReceiver2).Key;
                                                                                lock (m_lockDefaultPls)
                                                                                {
                                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1] = currentTryResult2;
                                                                                    SendDefaultSupport(currentTryResult2, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                                    SendDefaultPL(currentTryResult2, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                        }
                                                                    }
                                                                    // Nothing in this method sets isInScope to false.
                                                                    isInScope = true;
                                                                }

                                                                // A flag set at the end of the previous pass makes
                                                                // this pass publish slot 0 with this pass's result
                                                                // and leave before any further order checks.
                                                                if (mustLeveRequestMaintainLoop)
                                                                {
                                                                    lock (m_lockDefaultPls)
                                                                    {
                                                                        m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                                        SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                        SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                    }
                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    lock (m_lockDefaultPls)
                                                                    {
                                                                        // The slot for the order's current link is read:
                                                                        // slot 0 on link 0, slot 1 after the switch. A true
                                                                        // value is published, the running entry is set to
                                                                        // false and the loop ends, so a true result stops
                                                                        // the maintenance at once.
                                                                        if (m_Default_PL[actionToExecute.PLinfos.SiteLabel][actionToExecute.LinkNumber])
                                                                        {
                                                                            SendDefaultSupport(m_Default_PL[actionToExecute.PLinfos.SiteLabel][actionToExecute.LinkNumber], PlSiteAddress, actionToExecute.LinkNumber,
                                                                                actionToExecute.PLinfos.SiteLabel);
                                                                            SendDefaultPL(m_Default_PL[actionToExecute.PLinfos.SiteLabel][actionToExecute.LinkNumber], PlSiteAddress,
                                                                                     actionToExecute.PLinfos.SiteLabel);
                                                                            if (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                            {
                                                                                m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] = false;
                                                                            }
                                                                            break;
                                                                        }
                                                                    }
                                                                }

                                                                // A zero-duration maintenance order in the list ends
                                                                // the running maintenance: the entry is set false
                                                                // when present and the loop breaks, while that order
                                                                // is left in the list for a later pass of the order
                                                                // loop.
                                                                lock (actionPL.m_OrderListLock)
                                                                {
                                                                    DMO = actionPL.OrderList.FirstOrDefault(x => x.Type == TypeOfComIpTransfertObject.MAINTENANCEMNT && x.MinuteMaintainTime == 0);

                                                                    if (DMO != null)
                                                                    {
                                                                        if (!m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                        {
                                                                            break;
                                                                        }

                                                                        m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] = false;
                                                                        break;
                                                                    }
                                                                }
                                                                // A zero-duration maintenance order makes one pass
                                                                // only: it sends no request, checks the stored slot
                                                                // and ends here.
                                                                if (actionToExecute.MinuteMaintainTime == 0)
                                                                {
                                                                    if (!m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                    {
                                                                        break;
                                                                    }

                                                                    m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] = false;
                                                                    break;
                                                                }
                                                                // A new maintenance order with a duration is merged
                                                                // into the running one: the timer is moved and the
                                                                // order is removed instead of being run on its own.
                                                                lock (actionPL.m_OrderListLock)
                                                                {
                                                                    DMO = actionPL.OrderList.FirstOrDefault(x => x.Type == TypeOfComIpTransfertObject.MAINTENANCEMNT && x.MinuteMaintainTime != 0);
                                                                    if (DMO != null)
                                                                    {
                                                                        // Elapsed time since this maintenance started;
                                                                        // merging a new order does not reset it.
                                                                        TimeSpan waitingTimeRemaining = new TimeSpan(DateTime.Now.Ticks - startSendMaintenanceRequestToPL.Ticks);
                                                                        // Remaining time in milliseconds for the new order.
                                                                        // Example: if DMO.MinuteMaintainTime times
                                                                        // LOOPSLEEP_DURATION_1S is 600000 and 240000 ms have
                                                                        // passed, the timer is set to 360000; after 700000
                                                                        // ms the result is -100000, so the full 600000 is
                                                                        // used instead.
                                                                        int waitingtime = (DMO.MinuteMaintainTime * LOOPSLEEP_DURATION_1S) - (int)waitingTimeRemaining.TotalMilliseconds;
                                                                        if (waitingtime <= 0)
                                                                        {
                                                                            timer.Change(DMO.MinuteMaintainTime * LOOPSLEEP_DURATION_1S, Timeout.Infinite);
                                                                        }
                                                                        else
                                                                        {
                                                                            timer.Change(waitingtime, Timeout.Infinite);
                                                                        }
                                                                        actionPL.OrderList.Remove(DMO);
                                                                    }

                                                                }

                                                                // An entry set to false, or a stop request, makes
                                                                // the next pass the last one.
                                                                if ((m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel) && !m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel])
                                                                    || m_isStopDmd)
                                                                {
                                                                    mustLeveRequestMaintainLoop = true;
                                                                }
                                                                // Waits up to m_WaitingTimeBetweenInterrogation
                                                                // times LOOPSLEEP_DURATION_1S between passes;
                                                                // signalling this slot's m_WaitStopDataTransfer
                                                                // handle cuts the wait short. The return value is
                                                                // ignored, so a timeout and a signal go on the same
                                                                // way.
                                                                m_WaitStopDataTransfer[myTagretIndex].WaitOne(m_WaitingTimeBetweenInterrogation * LOOPSLEEP_DURATION_1S);
                                                                // Orders that arrived during the wait are checked. A
                                                                // zero-duration order here does not break the loop:
                                                                // it sets the entry false and
                                                                // noNormalMaintenanceToExecute, so the next pass
                                                                // sends one request with alarm acknowledgement and
                                                                // date setting cleared, then ends at the first
                                                                // zero-duration check.
                                                                lock (actionPL.m_OrderListLock)
                                                                {
                                                                    DMO = actionPL.OrderList.FirstOrDefault(x => x.Type == TypeOfComIpTransfertObject.MAINTENANCEMNT && x.MinuteMaintainTime == 0);

                                                                    if (DMO != null)
                                                                    {
                                                                        if (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                        {
                                                                            m_minuteMaintain_Running[actionToExecute.PLinfos.SiteLabel] = false;
                                                                        }
                                                                        noNormalMaintenanceToExecute = true;
                                                                    }
                                                                }

                                                                // Same merge of a new timed maintenance order as
                                                                // before the wait.
                                                                lock (actionPL.m_OrderListLock)
                                                                {
                                                                    DMO = actionPL.OrderList.FirstOrDefault(x => x.Type == TypeOfComIpTransfertObject.MAINTENANCEMNT && x.MinuteMaintainTime != 0);
                                                                    if (DMO != null)
                                                                    {
                                                                        TimeSpan waitingTimeRemaining = new TimeSpan(DateTime.Now.Ticks - startSendMaintenanceRequestToPL.Ticks);
                                                                        int waitingtime = (DMO.MinuteMaintainTime * LOOPSLEEP_DURATION_1S) - (int)waitingTimeRemaining.TotalMilliseconds;
                                                                        if (waitingtime <= 0)
                                                                        {
                                                                            timer.Change(DMO.MinuteMaintainTime * LOOPSLEEP_DURATION_1S, Timeout.Infinite);
                                                                        }
                                                                        else
                                                                        {
                                                                            timer.Change(waitingtime, Timeout.Infinite);
                                                                        }
                                                                        actionPL.OrderList.Remove(DMO);
                                                                    }

                                                                }

                                                                // A site entry that other code removed, or a stop
                                                                // request, marks the end: the result is published
                                                                // now and, if the loop test still holds, again by
                                                                // the next pass before it leaves.
                                                                if (!m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel) || m_isStopDmd)
                                                                {
                                                                    mustLeveRequestMaintainLoop = true;
                                                                }

                                                                if (mustLeveRequestMaintainLoop)
                                                                {
                                                                    lock (m_lockDefaultPls)
                                                                    {
                                                                        m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                                        SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                        SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                    }
                                                                }
                                                            }
                                                            // After the maintenance loop, both streams of this
                                                            // visit are closed, disposed and set to null, so a
                                                            // later order in the visit passes null by ref
                                                            // instead of a disposed stream.
                                                            if (SslStreamReceiver != null)
                                                            {
                                                                SslStreamReceiver.Close();
                                                                SslStreamReceiver.Dispose();
                                                                SslStreamReceiver = null;
                                                            }
                                                            if (SslStreamReceiver2 != null)
                                                            {
                                                                SslStreamReceiver2.Close();
                                                                SslStreamReceiver2.Dispose();
                                                                SslStreamReceiver2 = null;
                                                            }
                                                            // Disposing the timer stops CheckStatus from being
                                                            // scheduled for this order; a callback already
                                                            // running is not waited for.
                                                            if (timer != null)
                                                            {
                                                                timer.Dispose();
                                                            }

                                                            // The running order was taken off the list before
                                                            // the switch, so this removal only matters if the
                                                            // manager's list still holds the same object.
                                                            if (m_ComIpManager != null)
                                                            {
                                                                ActionPL regItem = m_ComIpManager.GetActionFromSiteLabel(actionToExecute.PLinfos.SiteLabel);
                                                                if (regItem != null && regItem.OrderList != null)
                                                                {
                                                                    lock (regItem.m_OrderListLock)
                                                                    {
                                                                        if (regItem.OrderList.Count > 0 && regItem.OrderList.Contains(actionToExecute))
                                                                        {
                                                                            regItem.OrderList.Remove(actionToExecute);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                    // The site's entry is removed however the loop
                                                    // ended, so later interrogation orders for this site
                                                    // are no longer skipped by the test in the
                                                    // INTERROGATION_PL case.
                                                    if (m_minuteMaintain_Running.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                    {
                                                        m_minuteMaintain_Running.Remove(actionToExecute.PLinfos.SiteLabel);
                                                    }
                                                    // -1 again lets the next pass take any order;
                                                    // isLastOrder stays false, so the order loop goes
                                                    // on.
                                                    lock (m_lock)
                                                    {
                                                        actionPL.PriorityCurrentAction = -1;
                                                    }

                                                    
                                                }

                                                break;
                                            case TypeOfComIpTransfertObject.PL_CONFIGURATION:
                                                if (m_ComIpManager != null)
                                                {
                                                    // As in the other cases, a refusal from
                                                    // CanInterrogate forces the result to true.
                                                    bool currentTryResult = false;
                                                    if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                    {
                                                        // The configuration request is first tried with the
                                                        // second argument true; a true return is kept, and
                                                        // only a false one leads to a second call with
                                                        // false, whose return replaces it.
                                                        currentTryResult = m_ComIpManager.StartConfigurationRequest(actionToExecute.PLinfos, true, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                                                                                        NbFrameTry,
                                                                                                                        CertificatPath,
                                                                                                                        AuthBySerialNumber);
                                                        if (!currentTryResult)
                                                        {
                                                            currentTryResult = m_ComIpManager.StartConfigurationRequest(actionToExecute.PLinfos, false, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                                                                                         NbFrameTry,
                                                                                                                         CertificatPath,
                                                                                                                         AuthBySerialNumber);
                                                        }
                                                        lock (m_lockDefaultPls)
                                                        {
                                                            m_Default_PL[actionToExecute.PLinfos.SiteLabel][0] = currentTryResult;
                                                            SendDefaultSupport(currentTryResult, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The refusal is logged and passed to
                                                        // UpdateNoInterrogationDelay; m_Default_PL stays as
                                                        // it was.
                                                        currentTryResult = true;
                                                        LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format(" {0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                        UpdateNoInterrogationDelay(this, actionToExecute);
                                                    }
                                                    lock (delayLock)
                                                    {
                                                        if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                        {
                                                            #region DelayManagment
                                                            if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                            {
                                                                if (!currentTryResult)
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;
                                                                }
                                                                else
                                                                {
                                                                    delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                }
                                                                delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                            }
                                                            #endregion
                                                        }
                                                    }
                                                    // Same second-link rule: a second address, link 0
                                                    // still set, and a true link-0 result, forced or
                                                    // returned.
                                                    if (!string.IsNullOrEmpty(actionToExecute.PLinfos.IpAdress2))
                                                    {
                                                        if (actionToExecute.LinkNumber == 0 && currentTryResult)
                                                        {
                                                            // The configuration requests take no link number;
                                                            // link 1 reaches CanInterrogate and
                                                            // SendDefaultSupport through LinkNumber, and both
                                                            // calls still pass slot 0's value while the result
                                                            // goes into slot 1.
                                                            actionToExecute.LinkNumber = 1;
                                                            bool currentTryResult2 = false;
                                                            if (CanInterrogate(PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel))
                                                            {
                                                                currentTryResult2 = m_ComIpManager.StartConfigurationRequest(actionToExecute.PLinfos, true, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                                                                                                NbFrameTry,
                                                                                                                                CertificatPath,
                                                                    AuthBySerialNumber);
                                                                if (!currentTryResult2)
                                                                {
                                                                    currentTryResult2 = m_ComIpManager.StartConfigurationRequest(actionToExecute.PLinfos, false, m_Default_PL[actionToExecute.PLinfos.SiteLabel][0],
                                                                                                                                    NbFrameTry,
                                                                                                                                    CertificatPath,
                                                                    AuthBySerialNumber);
                                                                }
                                                                lock (m_lockDefaultPls)
                                                                {
                                                                    m_Default_PL[actionToExecute.PLinfos.SiteLabel][1] = currentTryResult2;
                                                                    SendDefaultSupport(currentTryResult2, PlSiteAddress, actionToExecute.LinkNumber, actionToExecute.PLinfos.SiteLabel);
                                                                    SendDefaultPL(currentTryResult2, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                currentTryResult2 = true;
                                                                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, string.Format("{0}\tRequest for interrogation of the equipment {1} is rejected, the delay between two interrogations is not respected", PlSiteAddress, PlSiteAddress), "DebugFile", SeverityLevel.INFO);
                                                                UpdateNoInterrogationDelay(this, actionToExecute);
                                                            }
                                                            lock (delayLock)
                                                            {
                                                                if (delayDictionnary.ContainsKey(actionToExecute.PLinfos.SiteLabel))
                                                                {
                                                                    #region DelayManagment
                                                                    if (delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink) != null)
                                                                    {
                                                                        if (!currentTryResult2)
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.Now;
                                                                        }
                                                                        else
                                                                        {
                                                                            delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).LastCommunication = DateTime.MinValue;
                                                                        }
                                                                        delayDictionnary[actionToExecute.PLinfos.SiteLabel].FirstOrDefault(x => x.IsCurrentInterrogationLink).IsCurrentInterrogationLink = false;
                                                                    }
                                                                    #endregion

                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With no second address, the link-0 result is
                                                        // published at site level.
                                                        SendDefaultPL(currentTryResult, PlSiteAddress, actionToExecute.PLinfos.SiteLabel);
                                                    }
                                                    // The order was removed before the switch; the
                                                    // Contains test makes this a no-op unless the
                                                    // manager's list still holds the same object.
                                                    if (m_ComIpManager != null)
                                                    {
                                                        ActionPL regItem = m_ComIpManager.GetActionFromSiteLabel(actionToExecute.PLinfos.SiteLabel);
                                                        if (regItem != null && regItem.OrderList != null)
                                                        {
                                                            lock (regItem.m_OrderListLock)
                                                            {
                                                                if (regItem.OrderList.Count > 0 && regItem.OrderList.Contains(actionToExecute))
                                                                {
                                                                    regItem.OrderList.Remove(actionToExecute);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Reset after every configuration order, whether or
                                                // not the manager was available.
                                                lock (m_lock)
                                                {
                                                    actionPL.PriorityCurrentAction = -1;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                            while (!isLastOrder);

                        }
                        // Reached when the order loop ends or when no site action was found. The
                        // action is removed for every ending except a true Value from the last
                        // StartRequest, which leaves it in place while a PLIRequest is queued.
                        if (m_ComIpManager != null && registereItem != null && !isLastOrder)
                        {
                            m_ComIpManager.RemoveActionForSiteLabel(registereItem.SiteLabel);
                        }
                    }

                    // The slot is cleared even when its address was empty or no order ran, and
                    // m_WaitSendingTele is signalled while the lock is held, so a thread woken by
                    // it finds the slot already free.
                    lock (m_PLConnexionLock)
                    {
                        m_PLConnexion[myTagretIndex] = string.Empty;
                        m_WaitSendingTele.Set();
                    }
                }
            }
            // Written once the loop has exited, either from the loop test or from the break after
            // a wake-up.
            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, String.Format("TeleGestionThread Number {0} -> Stopping", myTagretIndex), "DebugFile", SeverityLevel.ELEMENTARY);
        }
    }
}
