using System;
using System.Collections.Generic;
using System.IO;

namespace brideRio
{
    /// <summary>보낼 파일 목록 만들기. 사용자가 끌어다 놓은 대상이 폴더라도 파일로 풀어서 보낸다.</summary>
    static class DropPlan
    {
        /// <summary>한 번에 보낼 수 있는 최대 파일 수 (남용 방지). 초과분은 버린다.</summary>
        public const int MaxFiles = 500;

        /// <summary>경로 목록 → 보낼 파일 목록. 폴더는 바로 안의 파일만 넣는다(하위 폴더는 열지 않는다).
        /// 읽을 수 없는 항목은 skipped 에 경로를 추가한다.</summary>
        public static List<string> Build(string[] paths, List<string> skipped)
        {
            List<string> files = new List<string>();
            if (skipped == null) skipped = new List<string>();
            if (paths == null) return files;
            for (int i = 0; i < paths.Length; i++)
            {
                if (files.Count >= MaxFiles) break;
                string p = paths[i];
                if (string.IsNullOrEmpty(p)) continue;
                try
                {
                    if (File.Exists(p))
                    {
                        files.Add(p);
                        continue;
                    }
                    if (Directory.Exists(p))
                    {
                        string[] inside = Directory.GetFiles(p);
                        for (int j = 0; j < inside.Length; j++)
                        {
                            files.Add(inside[j]);
                            if (files.Count >= MaxFiles) break;
                        }
                        continue;
                    }
                    skipped.Add(p);
                }
                catch (Exception)
                {
                    skipped.Add(p);
                }
                if (files.Count >= MaxFiles) break;
            }
            return files;
        }
    }
}
