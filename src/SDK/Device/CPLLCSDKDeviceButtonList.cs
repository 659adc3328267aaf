/*
 * Puts a device's named buttons into a list. The constructor stores the owner and device, calls
 * the virtual newList to make the list, and copies in at most number button names. A subclass can
 * override newList to make another kind of list, such as the interlocked one, whose setMode tells
 * the owner only when the selection really changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKButtonListConfig
    {
        /// <summary>
        /// newList reads this while the constructor is still running, before the rest of the
        /// constructor body runs.
        /// </summary>
        public string coverType = string.Empty;
    }

    ///<summary>
    /// Shows a device's named buttons in a list that newList builds.
    ///</summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        private readonly CPLLCSDKButtonListConfig config = new CPLLCSDKButtonListConfig();

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner  = owner;
            this.device = device;
            // The virtual newList runs here, before a subclass's constructor body has run.
            _list = newList(item, number);
            // With five buttons and number 3, the first three are taken; the names are copied
            // once, so later changes to device.buttons are not seen.
            _list.Names.AddRange(device.buttons.Take(number));
        }
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            // The join is fixed at 100.
            return new CPLLCSDKExtensionUIButtonList(owner, config.coverType, 100, item, number);
        }
        public SOLNOTECListButtonsDevice getDevice()   { return device; }
        public ICPLLCOwner getOwner()                  { return owner; }
        public CPLLCSDKButtonListConfig getConfig()    { return config; }
    }
}

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public readonly List<string> Names = new List<string>();
        public readonly string coverType, item;
        public readonly int join, number;
        protected readonly ICPLLCOwner owner;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int join, string item, int number)
        {
            this.owner = owner; this.coverType = coverType; this.join = join; this.item = item; this.number = number;
        }
    }

    // A list with one button selected at a time.
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number)
            : base(owner, coverType, join, item, number) { }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string name)
        {
            // Unknown names and a repeat of the current name are ignored, and the owner is not
            // told.
            if (!Names.Contains(name) || name == Current) return;
            Current = name;
            owner?.onUpdate();
        }
    }
}
