/*
 * Data shapes for an appliance that a host shows and drives: a status enum, command and mode
 * entries, and a base device whose properties only this class or a derived one can set and whose
 * set calls do nothing until a derived class overrides them.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The default of an enum is its first member, so a status that no derived class sets reads as
    /// unknown.
    /// </summary>
    public enum SOLNOTECApplianceStatus { unknown, offline, idle, running, paused, finished }

    public class SOLNOTECApplianceCommand
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public bool enabled;
    }

    public class SOLNOTECApplianceMode
    {
        public string id = string.Empty;
        public string name = string.Empty;
        /// <summary>
        /// choices holds the values offered for this mode and value holds the one in force.
        /// </summary>
        public List<string> choices = new List<string>();
        public string value = string.Empty;
        public bool enabled;

        /// <summary>
        /// A mode named Power with value High prints as "Power: High"; an unset value still prints
        /// the name, the colon and the space.
        /// </summary>
        public override string ToString() { return name + ": " + value; }
    }

    // An appliance that a host shows and drives; each device overrides the set calls.
    public class SOLNOTECApplianceDevice
    {
        /// <summary>
        /// Either hook may be left null.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Identity strings start empty rather than null, so they can be joined into text without a
        /// null check; ID is the key under which the host files the device.
        /// </summary>
        public string ID { get; protected set; } = string.Empty;
        public string Name { get; protected set; } = string.Empty;
        public string Manufacturer { get; protected set; } = string.Empty;
        public string Model { get; protected set; } = string.Empty;
        public string SerialNumber { get; protected set; } = string.Empty;
        public string applianceType { get; protected set; } = string.Empty;

        public bool isAvailable { get; protected set; }
        public SOLNOTECApplianceStatus status { get; protected set; }
        public string statusText { get; protected set; } = string.Empty;
        public bool canStart { get; protected set; }
        public bool canStop { get; protected set; }
        public bool canControl { get; protected set; }
        public List<string> details { get; protected set; } = new List<string>();
        /// <summary>
        /// lastSeen and lastAlertTime stay at DateTime.MinValue until a derived class sets them.
        /// </summary>
        public DateTime lastSeen { get; protected set; }
        public string lastAlert { get; protected set; } = string.Empty;
        public DateTime lastAlertTime { get; protected set; }

        public bool hasStart { get; protected set; }
        public bool hasStop { get; protected set; }
        public List<string> programs { get; protected set; } = new List<string>();
        public string program { get; protected set; } = string.Empty;
        public List<string> alerts { get; protected set; } = new List<string>();
        public List<SOLNOTECApplianceCommand> commands { get; protected set; } = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceMode> modes { get; protected set; } = new List<SOLNOTECApplianceMode>();

        /// <summary>
        /// Each set call is empty here, so a host request reaches a derived device's override and
        /// otherwise does nothing, without an error.
        /// </summary>
        public virtual void setStart() { }
        public virtual void setStop() { }
        public virtual void setProgram(string name) { }
        public virtual void setCommand(string id) { }
        public virtual void setMode(string id, string choice) { }
    }
}
