/*
 * Device record bound to JSON through Newtonsoft, with properties tied to short upper-case keys
 * such as VER, SN, IP and MAC. Each string property stores the raw value it is given but reads
 * back "--" when that value is null or empty, so a displayed field is never blank. Err is the
 * exception: it returns its stored int as is, which is 0 when never set. Because Newtonsoft
 * serializes through the getters, an unset string field is written out as "--", not null.
 */
using Newtonsoft.Json;

namespace UPyTool.Models
{
    public class DiscoveredDevice
    {
        /// <summary>
        /// The backing field keeps the raw value, null or empty included; only the getter
        /// substitutes the placeholder.
        /// </summary>
        private string ver;
        /// <summary>
        ///     软件版本
        /// </summary>
        [JsonProperty("VER")]
        public string Ver
        {
            get
            {
                // Null and empty are treated alike, so both "" and null read back as "--".
                if (string.IsNullOrEmpty(ver))
                {
                    return "--";
                }

                return ver;
            }
            set
            {
                ver = value;
            }
        }

        /// <summary>
        /// Backing field for the MSG key, with the same "--" substitution as Ver.
        /// </summary>
        private string searchmessage;
        /// <summary>
        ///     搜索信息
        /// </summary>
        [JsonProperty("MSG")]
        public string SearchMessage
        {
            get
            {
                if (string.IsNullOrEmpty(searchmessage))
                {
                    return "--";
                }

                return searchmessage;
            }
            set
            {
                searchmessage = value;
            }
        }
        /// <summary>
        /// No placeholder here, so an absent ERR key leaves the default 0.
        /// </summary>
        private int err;

        /// <summary>
        ///     错误信息
        /// </summary>
        [JsonProperty("ERR")]
        public int Err
        {
            get
            {
                return err;
            }
            set
            {
                err = value;
            }
        }

        /// <summary>
        /// A caller checking for a missing serial must compare against "--", because
        /// string.IsNullOrEmpty on SN is always false.
        /// </summary>
        private string sn;
        /// <summary>
        ///     序列号
        /// </summary>
        [JsonProperty("SN")]
        public string SN
        {
            get
            {
                if (string.IsNullOrEmpty(sn))
                {
                    return "--";
                }

                return sn;
            }
            set
            {
                sn = value;
            }
        }

        /// <summary>
        /// Backing field for the MDL key; it reads back "--" when unset.
        /// </summary>
        private string devicemodel;

        /// <summary>
        ///     设备型号
        /// </summary>
        [JsonProperty("MDL")]
        public string DeviceModel
        {
            get
            {
                if (string.IsNullOrEmpty(devicemodel))
                {
                    return "--";
                }

                return devicemodel;
            }
            set
            {
                devicemodel = value;
            }
        }

        /// <summary>
        /// The IP is kept as text, and "--" is not a parseable address, so check for it before
        /// parsing.
        /// </summary>
        private string ip;
        /// <summary>
        ///     IP
        /// </summary>
        [JsonProperty("IP")]
        public string IP
        {
            get
            {
                if (string.IsNullOrEmpty(ip))
                {
                    return "--";
                }

                return ip;
            }
            set
            {
                ip = value;
            }
        }

        /// <summary>
        /// MAC text is stored exactly as received, with no format check.
        /// </summary>
        private string mac;
        /// <summary>
        ///     MAC地址
        /// </summary>
        [JsonProperty("MAC")]
        public string MAC
        {
            get
            {
                if (string.IsNullOrEmpty(mac))
                {
                    return "--";
                }

                return mac;
            }
            set
            {
                mac = value;
            }
        }

        private string devname;
        /// <summary>
        ///     设备名称
        /// </summary>
        [JsonProperty("DEV")]
        public string DevName
        {
            get
            {
                if (string.IsNullOrEmpty(devname))
                {
                    return "--";
                }

                return devname;
            }
            set
            {
                devname = value;
            }
        }

        /// <summary>
        /// BVER, SVER and HVER are separate JSON keys from VER, and each falls back to "--" on its
        /// own.
        /// </summary>
        private string bootversion;
        /// <summary>
        ///     Boot版本
        /// </summary>
        [JsonProperty("BVER")]
        public string BootVersion
        {
            get
            {
                if (string.IsNullOrEmpty(bootversion))
                {
                    return "--";
                }

                return bootversion;
            }
            set
            {
                bootversion = value;
            }
        }

        private string userversion;
        /// <summary>
        ///     客户端版本
        /// </summary>
        [JsonProperty("SVER")]
        public string UserVersion
        {
            get
            {
                if (string.IsNullOrEmpty(userversion))
                {
                    return "--";
                }

                return userversion;
            }
            set
            {
                userversion = value;
            }
        }

        private string hardversion;
        /// <summary>
        ///     硬件版本
        /// </summary>
        [JsonProperty("HVER")]
        public string HardVersion
        {
            get
            {
                if (string.IsNullOrEmpty(hardversion))
                {
                    return "--";
                }

                return hardversion;
            }
            set
            {
                hardversion = value;
            }
        }

    }

}
