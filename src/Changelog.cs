/*
 * Holds the release history as a fixed two-column table of version and note, newest first, and
 * exposes it by row index. Every accessor reads the same static table. Indices outside the table
 * return an empty string instead of throwing, so callers can loop from 0 to Count. Row 0 counts as
 * the latest release for IsLatest, LatestVersion and MatchesAppVersion.
 */
using System;

namespace brideRio
{
    /// <summary>
    /// 업데이트 내역 (최신이 맨 위)
    /// </summary>
    internal static class Changelog
    {
        public const string HistoryTitle = "업데이트 내역";
        public const string Current = "지금 버전";
        public const string GuideHint = "사용 방법은 같은 폴더의 사용설명서(README.txt)에 있습니다";

        /// <summary>
        /// Each row is {version, note}. A new release must be inserted as the first row, because
        /// the code treats row 0 as the latest.
        /// </summary>
        private static readonly string[,] Entries = new string[,]
        {
            {"1.1.9", "화질·FPS 양방향 동기화 · 설정 하나로 정리"},
            {"1.1.8", "공유 화면 FPS 칸 · PC 프레임까지 동기화"},
            {"1.1.7", "Enter = 보내기 화살표 자동 클릭(피클·카톡)"},
            {"1.1.6", "화질 메인 설정·공유 적용 · 주소 포트 · Enter·키보드 숨김"},
            {"1.1.5", "메인 화면 공통 설정(⚙) 추가 및 공유·뷰어 옵션 정리"},
            {"1.1.4", "설정에서 저장 폴더 선택 및 공유 화면 파일 보내기 버튼 추가"},
            {"1.1.3", "원격 터치·파일 전송 수정 및 송수신 확인창 추가"},
            {"1.1.2", "첫 화면 안 뜨는 문제 수정 · 집계 제거"},
            {"1.1.1", "초경량 버전 복귀 (5분 자동종료·집계 유지)"},
            {"1.1.0", "WebRTC 초고속 실시간 전송 추가"},
            {"1.0.23", "연결 상태 표시 위치 수정"},
            {"1.0.22", "같은 와이파이 자동 직통 · 속도 우선 버그 수정"},
            {"1.0.21", "기본 중계 연결 · 태블릿 아이콘 수정"},
            {"1.0.20", "부드러운 영상(H.264) · 상대 기기 소리 켜기/끄기"},
            {"1.0.19", "첫 화면 즉시 표시 · 전체화면 모드 · 백그라운드 유지 · 아이콘 안전영역"},
            {"1.0.18", "영상 20장 이후 멈춤 수정 · 송신 백프레셔 적용"},
            {"1.0.17", "첫 화면 미노출 긴급 수정 · 안정화"},
            {"1.0.16", "조작 중 화면 멈춤 수정 · 내 연결 이름 확대 · 아이콘 통일"},
            {"1.0.15", "와이파이 기기 찾기·빈 목록 팝업·영상 디코드 안정화"},
            {"1.0.14", "영상 미표시·주변 기기 찾기 수정"},
            {"1.0.13", "앱 정보 창에 업데이트 내역 표시"},
            {"1.0.12", "조종 화면 4자리 입력칸·설정 중복 수정, 이름 고정 안내"},
            {"1.0.11", "연결 이름 입력 박스와 [변경] 버튼"},
            {"1.0.10", "공유·조종 화면을 한 화면으로, 설정 하나로"},
            {"1.0.9", "공유할 때마다 바뀌는 4자리 보안 번호"},
            {"1.0.8", "첫 화면 카드 확대, 꺼진 권한 자동 안내"},
            {"1.0.7", "내 화면 공유와 상대 기기 연결 역할 분리"},
            {"1.0.6", "새 버전 확인 창, 마우스 포인터·제어 바 개선"},
            {"1.0.5", "마우스 포인터(트랙패드) 모드"},
            {"1.0.4", "5G 무료 중계 서버, 자동 업데이트"},
            {"1.0.3", "한글·짧은 코드, 같은 와이파이 자동 찾기"},
            {"1.0.2", "같은 와이파이 직결 오류 수정"},
            {"1.0.1", "내 연결 번호 표시, 카톡 공유"},
        };

        public static int Count
        {
            // GetLength(0) counts rows, not cells: with 33 rows this returns 33, while
            // Entries.Length would return 66.
            get { return Entries.GetLength(0); }
        }

        public static string Version(int i)
        {
            if (i < 0 || i >= Count) return "";
            return Entries[i, 0];
        }

        public static string Note(int i)
        {
            if (i < 0 || i >= Count) return "";
            return Entries[i, 1];
        }

        public static bool IsLatest(int i)
        {
            // Looks only at the index, not the table, so 0 returns true even if the table were
            // empty.
            return i == 0;
        }

        public static string LatestVersion
        {
            // Falls back to an empty string when there are no rows, matching the out-of-range
            // result of Version.
            get { return Count > 0 ? Entries[0, 0] : ""; }
        }

        public static bool MatchesAppVersion()
        {
            // Compares the top row with a fixed literal, so adding a new first row without
            // changing this literal makes it return false.
            return LatestVersion == "1.1.9";
        }

        public static string Line(int i)
        {
            if (i < 0 || i >= Count) return "";
            // For example, Line(0) gives "v1.1.9 — " followed by that row's note.
            return "v" + Entries[i, 0] + " — " + Entries[i, 1];
        }
    }
}
