using System;
using System.Collections.Generic;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Application.Cooperate.DataTransfer.Services
{
    public class ReceivedCurrentStatesEventArgs : EventArgs
    {
        /// <summary>
        /// Keeps the caller's list itself, not a copy, so clearing or refilling it later changes
        /// what handlers see. A null list is stored as is.
        /// </summary>
        public ReceivedCurrentStatesEventArgs(List<ReceivedInformationTOD> list) { ReceivedCurrentStatesList = list; }
        public List<ReceivedInformationTOD> ReceivedCurrentStatesList { get; private set; }
    }

    public class ReceivedArchivesEventArgs : EventArgs
    {
        public ReceivedArchivesEventArgs(List<ReceivedInformationTOD> list) { ReceivedArchivesList = list; }
        public List<ReceivedInformationTOD> ReceivedArchivesList { get; private set; }
    }

    public class ReceivedExploitationParametersEventArgs : EventArgs
    {
        /// <summary>
        /// Kept unevaluated, so a lazy query passed here runs again each time a handler enumerates
        /// it.
        /// </summary>
        public ReceivedExploitationParametersEventArgs(IEnumerable<TransmissionExploitationParameterTOD> parameters) { ExploitationParameter = parameters; }
        public IEnumerable<TransmissionExploitationParameterTOD> ExploitationParameter { get; private set; }
    }

    public class ReceivedConfigurationsEventArgs : EventArgs
    {
        public ReceivedConfigurationsEventArgs(ReceivedConfigurationTOD configuration) { Configuration = configuration; }
        public ReceivedConfigurationTOD Configuration { get; private set; }
    }

    public class ReceivedFrontEndStatesEventArgs : EventArgs
    {
        public ReceivedFrontEndStatesEventArgs(ReceivedFrontEndStatesTOD states) { FrontEndStates = states; }
        public ReceivedFrontEndStatesTOD FrontEndStates { get; private set; }
    }

    public class ReceivedFrameFromDataLoggerEventArgs : EventArgs
    {
        public ReceivedFrameFromDataLoggerEventArgs(PlConnectedObject station) { Station = station; }
        public PlConnectedObject Station { get; private set; }
    }
}
