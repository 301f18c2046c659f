namespace Oblatec.Core.Common
{
    /// <summary>
    /// 0 to 6 are general codes; numbered codes E00001 onward map to 100000 plus their number.
    /// </summary>
    public enum ErrorCode
    {
        NONE = 0,
        INTERNAL_SERVER_ERROR = 1, 
        INPUT_MISSING = 2,
        INPUT_INVALID = 3,
        DATABASE_ERROR = 4,
        NOT_AUTHORIZED = 5,
        NOT_FOUND = 6,

        /// <summary>
        /// E00001 is 100001; new codes keep this offset.
        /// </summary>
        E00001 = 100001,
        E00002 = 100002,
        E00003 = 100003,
        E00004 = 100004,
        E00005 = 100005,
        E00006 = 100006,
        E00007 = 100007,
        E00008 = 100008,
        E00009 = 100009,
        E00010 = 100010,
        E00011 = 100011,
        E00012 = 100012,
        E00013 = 100013,
        E00014 = 100014,
        E00015 = 100015,
        E00016 = 100016,
        E00017 = 100017,
        E00018 = 100018,
        E00019 = 100019,
        E00020 = 100020,
        E00021 = 100021,
        E00022 = 100022,
        E00023 = 100023,
        E00024 = 100024,
        E00025 = 100025,
        E00026 = 100026,
        E00027 = 100027,
        E00028 = 100028,
        E00029 = 100029,
        E00030 = 100030,
        E00031 = 100031,
        E00032 = 100032,
        E00033 = 100033,
        E00034 = 100034,
        E00035 = 100035
    }
}
