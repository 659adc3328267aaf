using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	///<summary>
	///	What every device of the framework carries: its identity and its logging callbacks.
	///</summary>
	public class SOLNOTECBaseDevice
	{
		public String ID = String.Empty, Name = String.Empty, URL = String.Empty, Address = String.Empty, MAC = String.Empty,
			Manufacturer = String.Empty, Model = String.Empty, SerialNumber = String.Empty, FirmwareVersion = String.Empty;

		public Action<String> onConsole;
		public Action<String, Exception> onException;
	}

	///<summary>
	///	A device that shows named buttons in a list.
	///</summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public List<String> buttons = new List<String>();
	}

	public enum SOLNOTECApplianceStatus { unknown, offline, idle, running, paused, finished }

	public class SOLNOTECApplianceSetting
	{
		public String id, name, units;
		public Boolean isNumber, isOn;
		public Double min, max, step, value;

		public override String ToString() { return isNumber ? $"{id}={value}" : $"{id}={isOn}"; }
	}

	public class SOLNOTECApplianceMode
	{
		public String id, name, value;
		public List<String> choices = new List<String>();
	}

	///<summary>
	///	The state an appliance shows: availability, status, temperature, door, cycle, alerts,
	///settings and modes.
	///</summary>
	public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
	{
		public Boolean isAvailable, hasDoor, hasTemperature, isCelsius, hasCycle, hasTimer, hasStage, isDoorOpen, canControl;
		public Double? temperature;
		public SOLNOTECApplianceStatus status;
		public String applianceType = String.Empty, statusText = String.Empty, cycle = String.Empty, stage = String.Empty, lastAlert = String.Empty;
		public Int64 secondsRemaining;
		public DateTime lastSeen, lastAlertTime;
		public List<String> alerts = new List<String>();
		public List<SOLNOTECApplianceSetting> settings = new List<SOLNOTECApplianceSetting>();
		public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();

		public virtual void setSetting(String id, Boolean on) { }
		public virtual void setMode(String id, String choice) { }
		public virtual void setSettingValue(String id, Double value) { }
	}
}
