using System.Globalization;

namespace brideRio
{
    /// <summary>화면 보내기 화질 프리셋 0=속도, 1=균형(기본), 2=화질. fpsChoice: 0=프리셋, 15/24/30=강제.</summary>
    static class StreamPreset
    {
        public const int Speed = 0;
        public const int Balanced = 1;
        public const int QualityFirst = 2;
        public const int Default = Balanced;
        public const int Count = 3;

        public const int FpsAuto = 0;
        public const int FpsHqMin = 24;
        public static readonly int[] FpsChoices = { FpsAuto, 15, 24, 30 };

        static readonly int[] Dim = { 720, 1080, 1280 };
        static readonly int[] Q = { 42, 65, 85 };
        static readonly int[] FpsTable = { 15, 12, 30 };
        static readonly string[] Labels =
        {
            "⚡ 속도 우선 (저지연)",
            "⚖\uFE0F 균형 (기본)",
            "✨ 화질 우선 (선명)",
        };
        static readonly string[] Shorts = { "⚡ 속도", "⚖\uFE0F 균형", "✨ 화질" };
        static readonly string[] Hints =
        {
            "데이터를 적게 써서 끊김이 적습니다 (720p · 15fps)",
            "화면과 반응 속도의 균형입니다 (1080p · 12fps)",
            "가장 선명하고 부드럽습니다. 데이터를 많이 씁니다 (1280p · 30fps)",
        };

        public static int Clamp(int v) { return v < 0 ? 0 : (v >= Count ? Count - 1 : v); }
        public static string Label(int preset) { return Labels[Clamp(preset)]; }
        public static string ShortLabel(int preset) { return Shorts[Clamp(preset)]; }
        public static string Hint(int preset) { return Hints[Clamp(preset)]; }
        public static int MaxDim(int preset) { return Dim[Clamp(preset)]; }
        public static int Quality(int preset) { return Q[Clamp(preset)]; }
        public static int Fps(int preset) { return FpsTable[Clamp(preset)]; }

        public static int ClampFpsChoice(int v)
        {
            for (int i = 0; i < FpsChoices.Length; i++)
                if (FpsChoices[i] == v) return v;
            return FpsAuto;
        }

        public static bool IsExplicitFps(int v) { return ClampFpsChoice(v) != FpsAuto; }

        public static string FpsChoiceLabel(int v)
        {
            int c = ClampFpsChoice(v);
            return c == FpsAuto ? "자동" : c.ToString(CultureInfo.InvariantCulture) + "fps";
        }

        public static string FpsChipLabel(int v)
        {
            int c = ClampFpsChoice(v);
            return c == FpsAuto ? "자동" : c.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>실효 fps: 프리셋 기본 또는 fpsChoice 강제.</summary>
        public static int EffectiveFps(int preset, int fpsChoice)
        {
            int c = ClampFpsChoice(fpsChoice);
            return c != FpsAuto ? c : Fps(preset);
        }

        /// <summary>큰 프레임(H.264/압축)을 보낼 조건.</summary>
        public static bool AllowHighBandwidth(int preset, int fpsChoice)
        {
            if (Clamp(preset) == QualityFirst) return true;
            return ClampFpsChoice(fpsChoice) >= FpsHqMin;
        }

        /// <summary>예: 1280p · 화질 85 · 30fps</summary>
        public static string Describe(int preset)
        {
            int pc = Clamp(preset);
            return MaxDim(pc).ToString(CultureInfo.InvariantCulture) + "p · 화질 "
                + Quality(pc).ToString(CultureInfo.InvariantCulture) + " · "
                + Fps(pc).ToString(CultureInfo.InvariantCulture) + "fps";
        }

        /// <summary>짧은 이름 + 상세</summary>
        public static string Summary(int preset)
        {
            return ShortLabel(preset) + " · " + Describe(preset);
        }

        public static string CfgJson(int preset, int fpsChoice, string toField)
        {
            int pc = Clamp(preset);
            int fc = ClampFpsChoice(fpsChoice);
            bool hq = AllowHighBandwidth(pc, fc);
            return "{\"t\":\"cfg\",\"quality\":" + Quality(pc).ToString(CultureInfo.InvariantCulture)
                + ",\"fps\":" + EffectiveFps(pc, fc).ToString(CultureInfo.InvariantCulture)
                + ",\"maxDim\":" + MaxDim(pc).ToString(CultureInfo.InvariantCulture)
                + (hq ? ",\"hq\":1" : "")
                + ",\"fpsChoice\":" + fc.ToString(CultureInfo.InvariantCulture)
                + ",\"preset\":" + pc.ToString(CultureInfo.InvariantCulture)
                + (toField ?? "") + "}";
        }

        public static bool Matches(int preset, int fpsChoice, int qualityNow, int fpsNow, int maxDimNow)
        {
            int pc = Clamp(preset);
            int fc = ClampFpsChoice(fpsChoice);
            return Quality(pc) == qualityNow
                && MaxDim(pc) == maxDimNow
                && EffectiveFps(pc, fc) == fpsNow;
        }

        public static int PresetForQuality(int qualityLevel, bool hq)
        {
            if (hq || qualityLevel >= 80) return QualityFirst;
            if (qualityLevel <= 55) return Speed;
            return Balanced;
        }

        /// <summary>레거시 fps만 온 경우 fpsChoice 추정.</summary>
        public static int FpsChoiceForFps(int preset, int fpsSent)
        {
            int fs = ClampFpsChoice(fpsSent);
            if (fs == FpsAuto) return FpsAuto;
            return fs == Fps(preset) ? FpsAuto : fs;
        }

        public static int[] ReadCfg(int qualitySent, int fpsSent, int presetSent, int fpsChoiceSent,
            bool hasPreset, bool hasFpsChoice, bool hq)
        {
            int p = hasPreset ? Clamp(presetSent) : PresetForQuality(qualitySent, hq || qualitySent >= 80);
            int f = hasFpsChoice ? ClampFpsChoice(fpsChoiceSent) : FpsChoiceForFps(p, fpsSent);
            return new int[] { p, f };
        }

        public static bool SameSetting(int presetA, int fpsChoiceA, int presetB, int fpsChoiceB)
        {
            return Clamp(presetA) == Clamp(presetB)
                && ClampFpsChoice(fpsChoiceA) == ClampFpsChoice(fpsChoiceB);
        }
    }
}
