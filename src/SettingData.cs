/*
 * Keeps a 64 KiB image of settings addressed by byte offset, in two copies: the values as received
 * and an edited copy, with per-byte flags for received and modified. SetSettingData stores
 * received bytes into both copies, SetTempData writes edits into the edited copy and marks each
 * byte that differs from the received one, and ReceiveComplete throws the edits away. isModified
 * reports pending edits only at addresses set in the mask from Program.GetSettingInfoMask. Every
 * address must lie in 0 to 0xFFFF, and a range running past the end throws.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace WB2FSupportTool
{
    class SettingData
    {
        /// <summary>
        /// Marks each address received since construction or the last Clear; GetReceiveFlag(info)
        /// depends on it.
        /// </summary>
        private bool[] settingRecvFlag = null;
        private byte[] settingByte = new byte[0x10000];
        /// <summary>
        /// Selects which addresses count for isModified; reloaded from Program.GetSettingInfoMask
        /// in the constructor and in Clear.
        /// </summary>
        private bool[] settingMap = new bool[0x10000];
        /// <summary>
        /// True where the edited byte differs from the received byte, or where an edit was forced.
        /// </summary>
        private bool[] modifyMap = new bool[0x10000];
        private byte[] tempByte = new byte[0x10000];

        public SettingData()
        {
            this.settingMap = Program.GetSettingInfoMask();
            this.settingRecvFlag = new bool[0x10000];

            for (int i = 0; i < modifyMap.Count<bool>(); i++)
            {
                modifyMap[i] = false;
            }
        }

        public void Clear()
        {

            // Clears the receive flags and modified marks but keeps both byte buffers, so old
            // values stay readable until they are received again.
            this.settingMap = Program.GetSettingInfoMask();
            this.settingRecvFlag = new bool[0x10000];

            for (int i = 0; i < modifyMap.Count<bool>(); i++)
            {
                modifyMap[i] = false;
            }
        }

        //Receive flag data(bit set/reset)
        public bool isReceive(int addr){ return this.settingRecvFlag[addr]; }
        public void SetRevceiveFlag(int addr, bool val){ this.settingRecvFlag[addr] = val; }

        // Receive all data flag.
        public bool GetSettingMap(int addr){ return this.settingMap[addr]; }
        
        // Setting Data, set received data to Setting data
        public void SetSettingData(int addr, byte[] data) {
            Buffer.BlockCopy(data, 0, this.settingByte, addr, data.Count<byte>());
            Buffer.BlockCopy(data, 0, this.tempByte, addr, data.Count<byte>());

            // Received bytes become the new baseline, so any pending edit at these addresses is
            // dropped.
            for (int i = addr; i < addr + data.Count<byte>(); i++)
            {
                modifyMap[i] = false;
                settingRecvFlag[i] = true;
            }
        }
        public void SetSettingData(int addr, byte data) {
            this.settingByte[addr] = data;
            this.tempByte[addr] = data;
            modifyMap[addr] = false;
            settingRecvFlag[addr] = true;
        }
        public byte[] GetSettingData(int addr, int len) {
            byte[] data = new byte[len];
            Buffer.BlockCopy(this.settingByte, addr, data, 0, len);
            return data;
        }
        public byte GetSettingData(int addr){ return this.settingByte[addr]; }
        
        // Temp Data, set current data to compared data
        public void SetTempData(int addr, byte[] data, bool bforcemod=false) {
            Buffer.BlockCopy(data, 0, this.tempByte, addr, data.Count<byte>());

            // Example: with received byte 3 at address 5, writing 4 marks it modified and writing
            // 3 back clears the mark again; with bforcemod true every written byte is marked, even
            // one equal to the received value.
            for (int i = addr; i < addr + data.Count<byte>(); i++)
            {
                if (this.tempByte[i] == this.settingByte[i] && (bforcemod==false) ) {
                    modifyMap[i] = false;
                } else {
                    modifyMap[i] = true;
                }
            }
        }
        public byte[] GetTempData(int addr, int len) {
            byte[] data = new byte[len];
            Buffer.BlockCopy(this.tempByte, addr, data, 0, len);
            return data;
        }
        public byte GetTempData(int addr){ return this.tempByte[addr]; }

        public void ReceiveComplete() { 
            // Discards every edit, including addresses that were never received, by copying the
            // whole received buffer over the edited copy, and clears every modified mark with it.
            Buffer.BlockCopy(this.settingByte, 0, this.tempByte, 0, this.settingByte.Count<byte>());
            Array.Clear(this.modifyMap, 0, this.modifyMap.Length); }

        public bool IsModified(int addr){ return this.modifyMap[addr]; }

        public bool isModified() {
            bool ret = false;
            for (int i = 0; i < this.modifyMap.Count<bool>(); i++) {
                // Modified bytes outside the settings mask are ignored here, though
                // IsModified(addr) still reports them.
                if (this.settingMap[i] && this.modifyMap[i]) {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /* Return Data Receive Flags*/
        public bool GetReceiveFlag(int addr) { return this.settingRecvFlag[addr]; }
        public byte[] GetReceiveFlag(Program.SettingInfo info) {
            int addr = info._address;
            int len = info._datasize;
            // Returns null if any byte of the item's range is missing, so a setting is never read
            // half-received; a zero size yields an empty array.
            for (int i = 0; i < len; i++) {
                if(this.settingRecvFlag[addr + i] == false)
                    return null;
            }
            byte[] data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                data[i] = this.settingByte[addr + i];
            }
            return data;
        }
    }
}
