/*
 * Holds details for one SD card as plain get/set properties over private fields, with no
 * validation or logic; callers fill and read every value themselves.
 */
using System.Collections.Generic;

namespace mapUpdate
{
    /// <summary>
    /// SDカードドライブ情報
    /// </summary>
    public class SdCardDrives
    {
        /// <summary>
        /// Null until a caller assigns a list; the getter returns that same list object, so changes
        /// through it are shared.
        /// </summary>
        List<string> _driveNames;

        public List<string> driveNames
        {
            get { return _driveNames; }
            set { _driveNames = value; }
        }

        string _deviceName;

        public string deviceName
        {
            get { return _deviceName; }
            set { _deviceName = value; }
        }

        /// <summary>
        /// Starts as a zeroed 16-byte array, but the setter replaces the reference outright, so
        /// that length is not enforced.
        /// </summary>
        byte[] _cid = new byte[16];

        public byte[] cid
        {
            get { return _cid; }
            set { _cid = value; }
        }

        string _firstDriver;

        public string firstDriver
        {
            get { return _firstDriver; }
            set { _firstDriver = value; }
        }

        /// <summary>
        /// Kept separately from cid; nothing here keeps the two in step.
        /// </summary>
        string _strCid;

        public string strCid
        {
            get { return _strCid; }
            set { _strCid = value; }
        }
    }

}
