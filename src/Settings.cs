using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace brideRio
{
    /// <summary>앱 설정 + 저장된 이름-번호 짝. JSON 파일: %APPDATA%\brideRio\settings.json</summary>
    sealed class Settings
    {
        public int Port = 8765;
        public int Quality = 65;      // 기존 설정 파일 호환
        public int Fps = 12;          // 실효 fps (프리셋 + fpsChoice) — 기존 설정 파일 호환
        public int FpsChoice = 0;     // 0=프리셋 따름, 그 외 fps 강제
        public int MaxDim = 1080;
        public int Preset = StreamPreset.Default;
        public bool PublicTunnel = true;
        public bool SendClipboardAuto = false;
        /// <summary>사용자가 고른 받기 폴더. 비우면 기본(다운로드\brideRio).</summary>
        public string SaveDir = "";
        public string UpdateUrl = "https://drive.usercontent.google.com/download?id=UPDATE_FILE_ID_PLACEHOLDER&export=download&confirm=t";
        public List<PersonCode> People = new List<PersonCode>();
        /// <summary>Named Cloudflare 터널 고정 주소. 비우면 Quick Tunnel.</summary>
        public string CustomTunnelUrl = "";

        public static string Dir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "brideRio");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        public static string DefaultSaveDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "brideRio");
        }
        public string EffectiveSaveDir()
        {
            if (SaveDir != null && SaveDir.Trim().Length > 0) return SaveDir.Trim();
            return DefaultSaveDir();
        }
        /// <summary>빈 문자열 = 기본(다운로드\brideRio).</summary>
        public void ResetSaveDir() { SaveDir = ""; }

        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                Dictionary<string, object> o = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                if (o == null) return s;
                s.Port = Json.Int(o, "port", s.Port);
                s.Quality = Json.Int(o, "quality", s.Quality);
                s.Fps = Json.Int(o, "fps", s.Fps);
                s.MaxDim = Json.Int(o, "maxDim", s.MaxDim);
                s.Preset = Json.Int(o, "preset", StreamPreset.PresetForQuality(s.Quality, s.Quality >= 80));
                s.FpsChoice = Json.Int(o, "fpsChoice", StreamPreset.FpsChoiceForFps(s.Preset, s.Fps));
                s.PublicTunnel = Json.Bool(o, "publicTunnel", s.PublicTunnel);
                s.SendClipboardAuto = Json.Bool(o, "sendClipboardAuto", s.SendClipboardAuto);
                s.SaveDir = Json.Str(o, "saveDir", s.SaveDir);
                s.UpdateUrl = Json.Str(o, "updateUrl", s.UpdateUrl);
                if (s.UpdateUrl.Length == 0) s.UpdateUrl = new Settings().UpdateUrl;   // 비우면 기본 공유 링크
                s.CustomTunnelUrl = Json.Str(o, "customTunnelUrl", s.CustomTunnelUrl);
                List<object> list = Json.Get(o, "people") as List<object>;
                if (list != null)
                    foreach (object it in list)
                    {
                        Dictionary<string, object> p = it as Dictionary<string, object>;
                        if (p == null) continue;
                        PersonCode pc = new PersonCode();
                        pc.Name = Json.Str(p, "name", "");
                        pc.Code = Json.Str(p, "code", "");
                        pc.Note = Json.Str(p, "note", "");
                        if (pc.Name.Length > 0 && Protocol.ValidCode(pc.Code)) s.People.Add(pc);
                    }
            }
            catch (Exception) { }
            return s;
        }

        public void Save()
        {
            Dictionary<string, object> o = Json.NewObj();
            o["port"] = Port;
            o["quality"] = Quality;
            o["fps"] = Fps;
            o["maxDim"] = MaxDim;
            o["preset"] = Preset;
            o["fpsChoice"] = FpsChoice;
            o["publicTunnel"] = PublicTunnel;
            o["sendClipboardAuto"] = SendClipboardAuto;
            o["saveDir"] = SaveDir ?? "";
            o["updateUrl"] = UpdateUrl ?? "";
            o["customTunnelUrl"] = CustomTunnelUrl ?? "";
            List<object> list = new List<object>();
            for (int i = 0; i < People.Count; i++)
            {
                Dictionary<string, object> p = Json.NewObj();
                p["name"] = People[i].Name;
                p["code"] = People[i].Code;
                p["note"] = People[i].Note ?? "";
                list.Add(p);
            }
            o["people"] = list;
            o["savedAt"] = Protocol.IsoUtcNow();
            File.WriteAllText(FilePath, Json.Stringify(o), new UTF8Encoding(false));
        }
    }
}
