namespace ZALVAVIA.CWIBoard.CWIBoard
{
    /// <summary>
    /// The starts of the lines that the board sends.
    /// </summary>
    public static class CWIConstants
    {
        // Version answer: "CWI <hardware> V<firmware>".
        public const string CWIResponse = "CWI";
        public const string CWIErrorResponse = "ERR";
        // The motor reached its target.
        public const string CWIAckResponse = "ACK";
        // One sample: "F:<ms>,<angle>,<s1>,<s2>,<s3>,<s4>".
        public const string CWIForcePrefix = "F:";
    }
}
