namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    #region Information

    /// <summary>
    /// Category of an information. Acquired and METER name the same category: the kernel creates
    /// the equipment informations as METER and the communication manager forwards the OPC writes
    /// of Acquired informations. Information, Descriptive, ApplicationParameter, RtuConnection and
    /// TS are the one category of a station's own informations (diagnostics, last call date, new
    /// configuration flag): the kernel creates them under the first three names, its handler reads
    /// Descriptive, the communication manager RtuConnection, and the reload of an equipment file
    /// keeps the TC and TS informations of the station while it drops the file's lines.
    /// </summary>
    public enum Category
    {
        Unknown = 0,
        Acquired = 1,
        METER = Acquired,
        Calculated = 2,
        Diagnostic = 3,
        Trigger = 4,
        System = 5,
        Internal = 6,
        Information = 7,
        Descriptive = Information,
        ApplicationParameter = Information,
        RtuConnection = Information,
        TS = Information,
        LU = 10,
        TC = 11
    }

    /// <summary>
    /// Direction of a transmission information. ToPLI, ServerToClient and Output are the values
    /// written towards the station; Acquisition, UP and ClientToServer the values read from it
    /// (the equipment CSV written by the communication manager marks inputs true, read as ClientToServer).
    /// </summary>
    public enum TransferDirection
    {
        Acquisition = 0,
        UP = Acquisition,
        ClientToServer = Acquisition,
        Output = 1,
        ToPLI = Output,
        ServerToClient = Output,
        Request = 2,
        BOTH = 3
    }

    /// <summary>
    /// Routing state of an information or an exploitation parameter. ToBeSend (set by the kernel
    /// on an OPC write), Received and Idle (awaited by the communication manager) are one state;
    /// so are Success/Accepted (state after loading) and Acquired/Updated (state after a reception).
    /// </summary>
    public enum RoutingState
    {
        Success = 0,
        Accepted = Success,
        Acquired = 1,
        Updated = Acquired,
        ToBeSend = 2,
        Received = ToBeSend,
        Idle = ToBeSend,
        WaitingForTransmission = 3,
        ToSend = 4,
        Sent = 5,
        Waiting = 6,
        Routing = 7,
        Routed = 8,
        Forbidden = 9
    }

    public enum ConversionType
    {
        None = 0,
        Affine = 1,
        Durostur = 2
    }

    public enum TransmissionType
    {
        Undef = 0,
        TS, TC, TM, TL, TR,
        Common, Attr, Detr,
        BalanceAverageTM, BalanceIndexTL, BalanceMaxTM, BalanceMinTM,
        BalanceTLSlice1, BalanceTLSlice2, BalanceTLSlice3, BalanceTS, BalanceTSDurationOnHigh,
        AlarmEvent, ArchiveEvent, ComebackEvent, CurrentStateEvent, DisturbanceEvent,
        EndOfDisturbanceEvent, EndOfTechnicalDefault, FallEvent, FloatingAlarmEvent,
        FloatingDisturbanceEvent, InformationalEvent, ResetEvent
    }

    /// <summary>
    /// Function of a diagnostic information. MainPlSupport and SecondaryPlSupport are the names the
    /// communication manager uses for the support diagnostics; NSD (communication manager),
    /// Communication_State (kernel's creator) and CommunicationFault (kernel's handler) name the
    /// station's communication state; Local_IP_Alarm (the global station's "IP fault") is the IPFault
    /// the kernel's handler publishes for no station.
    /// </summary>
    public enum DiagnosticFunction
    {
        Unknown = 0,
        BatteryDiag,
        PLICommunicationStateDiag,
        MainPLSupportDiag,
        MainPlSupport = MainPLSupportDiag,
        SecondaryPLSupportDiag,
        SecondaryPlSupport = SecondaryPLSupportDiag,
        FrontEndDiagnostic,
        CommunicationFault,
        NSD = CommunicationFault,
        Communication_State = CommunicationFault,
        EquipmentFault,
        IPFault,
        Local_IP_Alarm = IPFault,
        IP_Alarm,
        PrimaryLinkFault,
        SecondaryLinkFault,
        Time_Lock_Time
    }

    #endregion

    #region Station

    public enum Protocol
    {
        NA = 0,
        IECTK,
        Lacbus,
        // the kernel's name for its LACBUS stations
        PL = Lacbus,
        Galdabex,
        Smart,
        AT30,
        ApplicationUserP13,
        ProductionP13
    }

    public enum SupportKind
    {
        Ethernet = 0,
        RTC
    }

    public enum RackSlots
    {
        Slot0 = 0
    }

    public enum BatteryKind
    {
    }

    /// <summary>
    /// Category of an exploitation parameter. The kernel creates the station's periods as Period and
    /// the communication manager passes on the received StationParameter ones: one category.
    /// </summary>
    public enum ParamExploitationCategory
    {
        Period = 0,
        StationParameter = Period
    }

    #endregion
}
