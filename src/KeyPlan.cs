namespace brideRio
{
    /// <summary>PC로 오는 엔터/되돌리기 키를 어떻게 주입할지 정한다.</summary>
    static class KeyPlan
    {
        /// <summary>되돌리기 키.</summary>
        public const int BackspaceCode = 8;
        /// <summary>엔터 키.</summary>
        public const int EnterCode = 13;

        /// <summary>Shift+Enter는 줄바꿈이 된다.</summary>
        public static bool SendsNewline(bool shift) { return shift; }

        /// <summary>글자로 덧붙이는 값. Shift는 줄바꿈이 된다.</summary>
        public static string TextFor(bool shift) { return shift ? "\n" : ""; }

        /// <summary>코드로 주입할 키. Shift+Enter는 0(줄바꿈 글자로 대신 들어감).</summary>
        public static int CodeFor(bool shift) { return shift ? 0 : EnterCode; }

        public static bool IsKey(int code) { return code == BackspaceCode || code == EnterCode; }
    }
}
