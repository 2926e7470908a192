#region Using Directives
using System;
using System.Collections.Generic;

using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
#endregion

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
	/// <summary>
	/// Object passed by the RestarComManager
	/// </summary>
	public class ComManagerInitObject
	{
		#region properties

		/// <summary>
		/// List of information
		/// </summary>
		public List<Information> InfoList { get; set; }

		/// <summary>
		/// List of ExploitationParameter
		/// </summary>
		public List<ExploitationParameter> ExpParamList { get; set; }

		/// <summary>
		/// List of Station
		/// </summary>
		public List<Station> StationList { get; set; }

		/// <summary>
		/// Object CommunicationParameters initialized in TransferDataConfiguration
		/// </summary>
		public CommunicationParameters CommunicationParameters { get; set; }

		/// <summary>
		/// Object IPAddresses initialized in TransferDataConfiguration
		/// </summary>
		public IPAddresses IPAddresses { get; set; }

		#endregion

		#region constructors
		/// <summary>
		/// Constructeur
		/// </summary>
		public ComManagerInitObject(List<Information> infoList, List<Station> stationList, CommunicationParameters communicationParameters, IPAddresses iPAddresses)
		{
			// Only these four members are set here; ExpParamList stays null unless assigned
			// afterwards, so readers of it must allow for null. The lists are stored by reference,
			// not copied, so later changes to the caller's lists show through this object.
			InfoList = infoList;
			StationList = stationList;
			CommunicationParameters = communicationParameters;
			IPAddresses = iPAddresses;
		}

		/// <summary>
		/// Constructeur
		/// </summary>
		public ComManagerInitObject()
		{
		}

		#endregion
	}
}
