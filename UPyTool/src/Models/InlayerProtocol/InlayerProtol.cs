/*
 * Declares header models bound with Newtonsoft.Json, each mapping a "fun" key plus a "len" or
 * "err" integer and, on some, a "file" or "ver" string. The classes differ only in which keys they
 * carry, so each request type and its partner whose name adds an "a" (TalkProto and TalkaProto,
 * SpgProto and SpgaProto) can have separate shapes. They hold no logic. As reference types they
 * fit the class constraint of InnerProtolResult<T>, which deserializes a JSON header into such a
 * type.
 */
using Newtonsoft.Json;

namespace UPyTool.Models.InlayerProtocol
{
    /// <summary>
    /// CmdProtol and CmdaProtol have identical keys, so either can read the other's JSON.
    /// </summary>
    public class CmdProtol
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    public class CmdaProtol
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
    }

    /// <summary>
    /// Adds "file" to the common pair; FwdaProto, its partner, carries only "fun" and "len".
    /// </summary>
    public class FwdProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }


    }

    public class FwdaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    public class LogProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    /// <summary>
    /// PydProto, SpdProto, SpgProto and StgProto share FwdProto's three keys.
    /// </summary>
    public class PydProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }

    }

    public class PydaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    public class RpdProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    /// <summary>
    /// Unlike the other partners, RpdaProto carries "file" while RpdProto does not.
    /// </summary>
    public class RpdaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }

    }

    public class SpdProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }

    }

    public class SpdaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }

    }

    public class SpgProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }

    }

    /// <summary>
    /// Carries "err" instead of "len", as does StgaProto, so a JSON "len" key is ignored when
    /// deserializing into it.
    /// </summary>
    public class SpgaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("err")]
        public int Err { get; set; }

    }

    public class StgProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }

    }

    public class StgaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("err")]
        public int Err { get; set; }

    }

    /// <summary>
    /// Both TalkProto and TalkaProto carry a "ver" string alongside "fun" and "len".
    /// </summary>
    public class TalkProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("ver")]
        public string Ver { get; set; }

    }

    public class TalkaProto
    {
        [JsonProperty("fun")]
        public string Fun { get; set; }
        [JsonProperty("len")]
        public int Len { get; set; }
        [JsonProperty("ver")]
        public string Ver { get; set; }

    }

}
