/*
 * Rules shared by the server, the forms and the address directory: connection codes and PINs,
 * random codes, safe file names, time stamps, directory topics and the binary message layout.
 * A binary message is [1 byte op][4 bytes big-endian meta length][meta JSON, UTF-8][payload];
 * op 1 carries a screen frame and op 2 a file chunk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace brideRio
{
    /// <summary>바이너리 메시지 하나(op 1 화면, op 2 파일 조각).</summary>
    sealed class BinFrame
    {
        public int Op;
        public string MetaJson = "{}";
        public Dictionary<string, object> Meta;
        public byte[] Payload;
    }

    static class Protocol
    {
        /// <summary>혼동되는 글자(I, O, 0, 1)를 뺀 자동 코드 글자.</summary>
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>공백과 '-'를 빼고 영문은 대문자로. null은 "".</summary>
        public static string NormalizeCode(string code)
        {
            if (code == null) return "";
            StringBuilder sb = new StringBuilder(code.Length);
            foreach (char c in code)
            {
                if (c == '-' || char.IsWhiteSpace(c)) continue;
                sb.Append(c >= 'a' && c <= 'z' ? (char)(c - 32) : c);
            }
            return sb.ToString();
        }

        /// <summary>한글 음절·영문·숫자 2~20자.</summary>
        public static bool ValidCode(string code)
        {
            string n = NormalizeCode(code);
            if (n.Length < 2 || n.Length > 20) return false;
            foreach (char c in n)
                if (!IsAsciiLetterOrDigit(c) && !(c >= '\uAC00' && c <= '\uD7A3')) return false;
            return true;
        }

        static bool IsAsciiLetterOrDigit(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
        }

        /// <summary>자동으로 만든 8자 코드는 XXXX-XXXX 로 보여 준다. 나머지는 그대로.</summary>
        public static string PrettyCode(string code)
        {
            string n = NormalizeCode(code);
            if (n.Length != 8) return code ?? "";
            foreach (char c in n) if (!IsAsciiLetterOrDigit(c)) return code;
            return n.Substring(0, 4) + "-" + n.Substring(4);
        }

        /// <summary>숫자 4자리만 보안 번호로 인정한다. 그 밖에는 "".</summary>
        public static string NormalizePin(string pin)
        {
            string p = (pin ?? "").Trim();
            if (p.Length != 4) return "";
            foreach (char c in p) if (c < '0' || c > '9') return "";
            return p;
        }

        public static string RandomDigits(int n, RandomNumberGenerator rng)
        {
            StringBuilder sb = new StringBuilder(n);
            byte[] b = new byte[1];
            while (sb.Length < n)
            {
                rng.GetBytes(b);
                if (b[0] < 250) sb.Append((char)('0' + b[0] % 10));   // 250 미만만 써서 치우침 없이
            }
            return sb.ToString();
        }

        public static string RandomCode(int n, RandomNumberGenerator rng)
        {
            byte[] b = new byte[n];
            rng.GetBytes(b);
            StringBuilder sb = new StringBuilder(n);
            for (int i = 0; i < n; i++) sb.Append(CodeChars[b[i] % CodeChars.Length]);
            return sb.ToString();
        }

        /// <summary>폰이 보낸 파일 이름에서 폴더 부분과 윈도우가 막는 글자를 뺀다. 비면 "file".</summary>
        public static string SafeFileName(string name)
        {
            string n = name ?? "";
            int cut = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
            if (cut >= 0) n = n.Substring(cut + 1);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (c >= 32 && "<>:\"|?*".IndexOf(c) < 0) sb.Append(c);
            n = sb.ToString().Trim().TrimEnd('.', ' ');
            return n.Length == 0 ? "file" : n;
        }

        /// <summary>dir\name 이 있으면 "name (1).ext", "name (2).ext" ... 중 빈 것.</summary>
        public static string UniquePath(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
                path = Path.Combine(dir, stem + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext);
            return path;
        }

        public static long NowUnix()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string IsoUtcNow()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>주소록 주제 이름. 같게 정리되는 코드는 같은 주제가 된다(영문·숫자·'_', 64자 이하).</summary>
        public static string TopicFor(string code)
        {
            return Topic("brideRio_", NormalizeCode(code));
        }

        /// <summary>일회용 코드의 주제. 같은 글자의 사람 코드와 겹치지 않는다.</summary>
        public static string OtpTopicFor(string code)
        {
            return Topic("brideRio_otp_", NormalizeCode(code));
        }

        static string Topic(string prefix, string normalized)
        {
            using (SHA256 sha = SHA256.Create())
                return prefix + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(prefix + normalized))).Substring(0, 32);
        }

        public static byte[] BuildBinary(int op, string metaJson, byte[] payload, int off, int len)
        {
            byte[] meta = Encoding.UTF8.GetBytes(metaJson ?? "{}");
            byte[] msg = new byte[5 + meta.Length + len];
            msg[0] = (byte)op;
            msg[1] = (byte)(meta.Length >> 24);
            msg[2] = (byte)(meta.Length >> 16);
            msg[3] = (byte)(meta.Length >> 8);
            msg[4] = (byte)meta.Length;
            Buffer.BlockCopy(meta, 0, msg, 5, meta.Length);
            if (len > 0) Buffer.BlockCopy(payload, off, msg, 5 + meta.Length, len);
            return msg;
        }

        /// <summary>형식이 어긋나면 null.</summary>
        public static BinFrame ParseBinary(byte[] data, int len)
        {
            if (data == null || len < 5 || len > data.Length) return null;
            long metaLen = ((long)data[1] << 24) | ((long)data[2] << 16) | ((long)data[3] << 8) | data[4];
            if (5 + metaLen > len) return null;
            BinFrame f = new BinFrame();
            f.Op = data[0];
            f.MetaJson = Encoding.UTF8.GetString(data, 5, (int)metaLen);
            f.Meta = Json.ParseObject(f.MetaJson);
            if (f.Meta == null) return null;
            int start = 5 + (int)metaLen;
            f.Payload = new byte[len - start];
            Buffer.BlockCopy(data, start, f.Payload, 0, f.Payload.Length);
            return f;
        }
    }
}
