/*
 * Builds an in-memory list of tool settings from the entries Program.GetNextToolSettingInfo
 * yields, each with an id, a type code, a name, an attribute and a default value converted by
 * parameter type. The constructor walks the entries in order by passing back the previous id, and
 * the getters and setters then look entries up by id with a linear List.Find. Setters replace the
 * stored value but never add an entry, and an entry whose value is null is never updated.
 */
using System;
using System.Collections.Generic;

namespace WB2FSupportTool
{
    /// <summary>
    /// One tool setting; its value is an int, a byte array, a string or null, matching its type
    /// code.
    /// </summary>
    public class ToolSetting {

        private int _id = -1;
        private int _type = -1;
        private string _name;
        private int _attr;
        private object _obj;

        public ToolSetting(int id, int type, string name, int attr, object obj)
        {
            _id = id;
            _type = type;
            _name = name;
            _attr = attr;
            _obj = obj;

        }

        public int id { get { return _id; } }
        public int type { get { return _type; } }
        public string name { get { return _name; } }
        public object obj { get { return _obj; } }
        public int attr { get { return _attr;} }

        /// <summary>
        /// Overwrites everything except attr, which keeps the value given to the constructor.
        /// </summary>
        public void SettingData(int id, int type, string name, object obj) {
            _id = id;
            _type = type;
            _name = name;
            _obj = obj;
        }
    }

    class ToolSettingData
    {
        private List<ToolSetting> listToolSetting = new List<ToolSetting>();
        
        public ToolSettingData()
        {

            // Starting from -1 asks for the first entry; each later call passes the id just seen.
            int preId = -1;
            int ToolSettingTop = 20000;
            while (true)
            {
                Program.SettingInfo SettingInforesult = Program.GetNextToolSettingInfo(preId);

                // next setting data
                if (SettingInforesult._id >= ToolSettingTop) {
                    break;
                }

                // Entries with status 0 are skipped; only the walk position advances.
                if (SettingInforesult._status == 0)
                {
                    preId = SettingInforesult._id;
                    continue;
                }

                // Only entries at hierarchy 1 become settings; any other entry only advances the
                // walk.
                if (SettingInforesult._hierarchy == 1)
                {
                    object obj = null;
                    // Stays 7 with a null value when the parameter type matches none of the cases
                    // below.
                    int type = 7;

                    switch (SettingInforesult._param_type)
                    {
                        case 0:
                        case 1:
                            int imsg = 0;
                            // An unparsable default leaves the value at 0.
                            try { imsg = int.Parse(SettingInforesult._defval); }
                            catch { };
                            obj = imsg;
                            type = SettingInforesult._param_type;
                            break;

                        case 3:
                        case 2:
                            // Comma-separated hex bytes fill the array in order; for example
                            // "0A,FF" with size 4 gives 0A FF 00 00. A bad part, or more parts
                            // than the size, stops the filling and keeps what was already parsed.
                            byte[] msg = new byte[SettingInforesult._datasize];
                            try {
                                imsg = 0;
                                foreach (string s in SettingInforesult._defval.Split(','))
                                {
                                    msg[imsg++] = Convert.ToByte(s, 16);
                                }
                            }
                            catch { };
                            type = SettingInforesult._param_type;
                            obj = msg;
                            break;

                        case 5:
                        {
                            msg = new byte[SettingInforesult._datasize];
                            try
                            {
                                imsg = 3;
                                foreach (string s in SettingInforesult._defval.Split('.'))
                                {
                                    msg[imsg--] = Convert.ToByte(s, 10);
                                }
                            }
                            catch { };
                            type = SettingInforesult._param_type;
                            obj = msg;
                            break;
                        }

                        case 7:
                            {
                                obj = SettingInforesult._defval;
                                type = SettingInforesult._param_type;
                                break;
                            }
                    }

                    ToolSetting set = new ToolSetting(SettingInforesult._id, type, SettingInforesult._name,
                        SettingInforesult._attribute, obj);
                    this.listToolSetting.Add(set);
                }
                
                preId = SettingInforesult._id;

                // An entry with id 0 ends the walk after it has been handled.
                if (SettingInforesult._id == 0 || SettingInforesult._id >= ToolSettingTop)
                {
                    break;
                }
            }

        }

        public void Add(ToolSetting set) {
            this.listToolSetting.Add(set);
        }

        public void Clear() {
            this.listToolSetting.Clear();
        }

        public int GetDataType(int id) {
            try
            {
                // An unknown id makes Find return null and the property access throw, which is
                // turned into -1.
                return ( listToolSetting.Find(set => set.id == id).type);
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        public int GetIntData(int id) {
            // Unlike GetDataType, an unknown id throws here, and the stored value must be
            // convertible by Convert.ToInt32.
            return (Convert.ToInt32(listToolSetting.Find(set => set.id == id).obj));
        }

        public byte[] GetByteData(int id) {

            ToolSetting set = listToolSetting.Find(s => s.id == id);
            // An unknown id throws, and a non-null value that is not a byte array fails the cast.
            if (set.obj == null)
                return null;
            else
                return (byte[])set.obj;
        }

        public string GetStringData(int id) {
            ToolSetting set = listToolSetting.Find(s => s.id == id);
            if (set == null)
                return null;

            if (set.obj == null)
                return null;

            // For an int value this yields its decimal text.
            return (Convert.ToString(set.obj));
        }
        public string GetName(int id) {
            return (listToolSetting.Find(set => set.id == id).name);
        }

        /// <summary>
        /// Also replaces type and name; a missing id throws, and an entry holding null is left
        /// unchanged.
        /// </summary>
        public void SetData(int id, int type, string name, object obj) {
            ToolSetting set = listToolSetting.Find(s => s.id == id);

            if (set.obj == null)
                return;

            set.SettingData(id, type, name, obj);
        }
        public void SetIntData(int id, int val) {

            ToolSetting set = listToolSetting.Find(s => s.id == id);

            if (set.obj == null)
                return;

            // Keeps the stored type and name, so only the value changes.
            set.SettingData(id, set.type, set.name, val);
        }
        public void SetByteData(int id, byte[] val) {

            ToolSetting set = listToolSetting.Find(s => s.id == id);

            if (set.obj == null)
                return;

            set.SettingData(id, set.type, set.name, val);
        }
        public void SetStringData(int id, string val) {
            ToolSetting set = listToolSetting.Find(s => s.id == id);

            if (set.obj == null)
                return;

            set.SettingData(id, set.type, set.name, val);
        }
    }
}
