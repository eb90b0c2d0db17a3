/*
 * Loads a scenario from CSV text assets under Resources. The header rows register persons, scenes,
 * BGM loop points and the chapter/section/subsection tree. The body rows become a list of command
 * dictionaries, plus a map from label to row that is used for jumps. ImportTimeLineFromCSV reads a
 * shared common file once per instance and puts its rows before the requested file's rows.
 * ParseFromCSV then sends each row to the head or body handler according to the most recent
 * bracketed marker. Each row becomes a dictionary keyed by the column names in CSV_HEAD_ROW or
 * CSV_BODY_ROW.
 */
using System.Collections.Generic;
using UnityEngine;

using DateTime = System.DateTime;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;


public class Timeline {
	// 外部参照: csvディレクトリ
	public static string TIMELINE_DIR                    = @"Timeline/";
	// 外部参照: 全体のcsvファイル名
	public static string TIMELINE_COMMON_FILENAME        = "common";
	// 外部参照: ジャンプ先のラベル名: 接頭辞(あとは、SECTIONのIDを付与する)
	public static string LABELNAME_PREFIX                = "label_section_";
	// 外部参照: 章立ての状態: 接頭辞(あとは、SECTIONのIDを付与する)
	public static string SECTIONSTATUS_PREFIX            = "_section_status_";

	/// <summary>
	/// Set to the common file's asset name, then overwritten by the requested file's asset name
	/// when a path is given.
	/// </summary>
	private string name;

	/// <summary>
	/// Holds top-level persons keyed by ID; sub persons live inside their parent and are reached
	/// through GetPerson's slash syntax.
	/// </summary>
	private Dictionary<string, Person>                  persons;
	/// <summary>
	/// ImportTimeLineFromCSV does not clear this, so scenes from an earlier import remain, and a
	/// scene row with the same name replaces the old entry.
	/// </summary>
	private Dictionary<string, TimelineScene>           scenes;
	/// <summary>
	/// Kept in the order the chapter rows appear; section and subsection rows attach to the last
	/// element, so row order in the header matters.
	/// </summary>
	private List<Chapter>                               chapters;


	private List<Dictionary<string, string>> timelineHeaderScript;
	/// <summary>
	/// Holds one dictionary per recognized body row, in file order with the common rows first; a
	/// row's index equals its lineNumber and is what labelMap values point at.
	/// </summary>
	private List<Dictionary<string, string>> timelineScript;

	public  List<Dictionary<string, string>> TimelineHeaderScript { get { return timelineHeaderScript; } }
	public  List<Dictionary<string, string>> TimelineScript       { get { return timelineScript;       } }
	public  string                           Name                 { get { return name;                 } }

	/// <summary>
	/// Maps a label name to the index in timelineScript of the label row itself. A section begin
	/// row adds LABELNAME_PREFIX plus its ID, so id 3 gives label_section_3.
	/// </summary>
	private Dictionary<string, int> labelMap;
	public  Dictionary<string, int> LabelMap                      { get { return labelMap;             } }

	/// <summary>
	/// Parsed rows of the common file, kept across calls so the file is loaded on the first import
	/// of this instance only, or again if it parsed to no rows.
	/// </summary>
	private List<List<string>> commonLoadedCSV = new List<List<string>>();

	/// <summary>
	/// With a null path only the common file is parsed; a failed load is only logged, and the
	/// object is still constructed.
	/// </summary>
	public Timeline(string csvPath = null, TimelineManager timelineManager = null) {
		this.chapters = new List<Chapter>();
		this.scenes = new Dictionary<string, TimelineScene>();
		this.ImportTimeLineFromCSV(csvPath);
	}

	// CSVへのパスを渡して、タイムラインをインポートする
	public bool ImportTimeLineFromCSV(string csvPath) {
		// Everything except the scenes and the cached common rows is reset, so a re-import starts
		// from an empty script and label map.
		this.labelMap               = new Dictionary<string, int>();
		this.timelineScript         = new List<Dictionary<string, string>>();
		this.timelineHeaderScript   = new List<Dictionary<string, string>>();
		this.persons                = new Dictionary<string, Person>();
		this.chapters               = new List<Chapter>();

		TextAsset asset;
		List<List<string>> loadedCSV = new List<List<string>>();
		if (this.commonLoadedCSV.Count < 1) {
			try {
				// A missing resource makes Resources.Load return null, so reading name throws; the
				// catch turns that into a logged error and false, with the reset collections left
				// empty.
				asset = Resources.Load<TextAsset>(Timeline.TIMELINE_DIR + Timeline.TIMELINE_COMMON_FILENAME);
				this.name = asset.name;
				this.commonLoadedCSV = CSVParser.LoadFromString(asset.text);
			} catch {
				Debug.LogError("Cannot import file: " + Timeline.TIMELINE_DIR + Timeline.TIMELINE_COMMON_FILENAME);
				return false;
			}
		}
		if (csvPath != null) {
			try {
				asset = Resources.Load<TextAsset>(Timeline.TIMELINE_DIR + csvPath);
				this.name = asset.name;
				loadedCSV = CSVParser.LoadFromString(asset.text);
			} catch {
				Debug.LogError("Cannot import file: " + Timeline.TIMELINE_DIR + csvPath);
				return false;
			}
		}
		// Common rows come first, so their labels get the lowest indexes and their definitions
		// exist before the file refers to them. The parse mode left by the last common marker
		// carries into the file until the file has its own marker.
		loadedCSV.InsertRange(0, this.commonLoadedCSV);
		this.ParseFromCSV(loadedCSV);
		return true;
	}

	/// <summary>
	/// Turns one header row into a dictionary using its column spec and applies it at once; rows
	/// with no cells or an unknown command are dropped.
	/// </summary>
	private void ParseFromCSVHeadLine(List<string> line) {
		// ヘッダ部分の辞書を作る
		if (line.Count < 1) {
			return;
		}
		List<string> spec;
		if (!CSV_HEAD_ROW.TryGetValue(line[0], out spec)) {
			return;
		}
		Dictionary<string, string> scriptData = new Dictionary<string, string>(){
			{"command", line[0]},
		};
		// Because spec[0] is command, index i maps straight to cell i; missing trailing cells
		// become empty strings and extra cells are ignored. For example, person,hero,Hero leaves
		// src and type empty.
		for (int i = 0; i < spec.Count; i++) {
			scriptData[spec[i]] = (line.Count > i) ? line[i] : "";
		}

		switch (scriptData["command"]) {
		case "person":
			// An ID like hero/smile registers sub person smile under hero, which an earlier row
			// must have defined; only the first two segments are used.
			string[] idSplit = scriptData["id"].Split('/');
			if (idSplit.Length > 1) {
				Person parentPerson = this.GetPerson(idSplit[0]);
				if (parentPerson == null) {
					Debug.LogErrorFormat("main person does not exist: {0}", scriptData["id"]);
					break;
				}
				parentPerson.AddSubPerson(idSplit[1], new Person(scriptData));
			} else {
				this.SetPerson(scriptData["id"], new Person(scriptData));
			}
			break;
		case "person_color":
			// GetPerson itself logs an error for an unknown ID, so a missing person produces both
			// that error and this warning.
			Person person = this.GetPerson(scriptData["id"]);
			if (person == null) {
				Debug.LogWarning("unknown person: " + scriptData["id"]);
				break;
			}
			person.SetColor(scriptData["color"]);
			break;
		case "scene":
			this.SetScene(scriptData["name"], new TimelineScene(scriptData));
			break;
		case "bgm":
			// When GetAudio returns null, the row is skipped without logging.
			AdvancedAudioClip clip = SingletonMonoBehaviour<AudioManager>.Instance.GetAudio(scriptData["filename"]);
			if (clip == null) {
				break;
			}
			float loopStart;
			float loopEnd;
			// An empty or unparsable cell leaves 0, and a 0 at either end skips SetLoop, so a loop
			// start of 0 cannot be expressed.
			float.TryParse(scriptData["loop_start"], out loopStart);
			float.TryParse(scriptData["loop_end"], out loopEnd);
			if (loopStart == 0 || loopEnd == 0) {
				break;
			}
			clip.SetLoop(loopStart, loopEnd);
			break;
		case "chapter":
			List<string> types = new List<string>();
			// Splits the visibility types on spaces: "free paid" becomes two entries, and an empty
			// cell gives one empty string.
			types.AddRange(scriptData["type"].Split(' '));
			Chapter chapter = new Chapter(scriptData["title"], scriptData["filename"], types);
			this.SetChapters(chapter);
			break;
		case "section":
			// The stored status is read under SECTIONSTATUS_PREFIX plus the ID cell, e.g.
			// _section_status_3, and defaults to an empty string.
			string sectionStatus = SingletonMonoBehaviour<StorageData>.Instance.Get<string>(Timeline.SECTIONSTATUS_PREFIX + line[1], "");
			Section section = new Section(scriptData["id"], scriptData["type"], scriptData["title"], sectionStatus);
			// A chapter row must come before any section row; with no chapters the index is -1 and
			// the list access throws.
			this.chapters[this.chapters.Count - 1].AddSection(section);
			break;
		case "subsection":
			// Attaches to the last section of the last chapter, so both must already exist earlier
			// in the header.
			Chapter currentChapter = this.chapters[this.chapters.Count - 1];
			Section currentSection = currentChapter.Sections[currentChapter.Sections.Count - 1];
			SubSection subsection = new SubSection(scriptData["label_name"], currentSection, scriptData["title"]);
			currentSection.AddSubSection(subsection);
			break;
		// Rows such as title pass the spec lookup but have no action here.
		default:
			break;
		}
	}
	/// <summary>
	/// Turns one body row into a dictionary appended to timelineScript, recording label positions
	/// before the append so they equal the row's own index.
	/// </summary>
	private void ParseFromCSVBodyLine(List<string> line) {
		if (line.Count < 1) {
			return;
		}
		string[] commandData = line[0].Split('@');
		string commandName   = commandData[0];

		List<string> spec;
		if (!CSV_BODY_ROW.TryGetValue(commandName, out spec)) {
			return;
		}

		float doNext = -1;
		if (commandData.Length > 1) {
			if (!float.TryParse(commandData[1], out doNext)) {
				doNext = -1;
			}
		}

		// lineNumber is the index this row will have once added, the same value labelMap stores
		// for it.
		Dictionary<string, string> scriptData = new Dictionary<string, string>(){
			{"command",    commandName},
			{"doNext",     doNext.ToString()},
			{"lineNumber", this.timelineScript.Count.ToString()}
		};
		// Starts at 1 because column 0 holds the command and its @ suffix, which are already
		// stored without the suffix.
		for (int j = 1; j < spec.Count; j++) {
			scriptData[spec[j]] = (line.Count > j) ? line[j] : "";
		}

		if (scriptData["command"] == "label") {
			// The first occurrence of a label wins; a later duplicate is logged and not remapped,
			// though its row is still added.
			if (!this.labelMap.ContainsKey(scriptData["name"])) {
				this.labelMap[scriptData["name"]] = this.timelineScript.Count;
			} else {
				Debug.LogErrorFormat("label duplicated: {0}, {1}", scriptData["name"], this.timelineScript.Count);
			}
		}
		// A row like section,begin,3 also becomes the jump target label_section_3, checked against
		// the same map as ordinary labels.
		if (scriptData["command"] == "section" && scriptData["action"] == "begin") {
			string id = Timeline.LABELNAME_PREFIX + scriptData["id"];
			if (!this.labelMap.ContainsKey(id)) {
				this.labelMap[id] = this.timelineScript.Count;
			} else {
				Debug.LogErrorFormat("label duplicated: {0}, {1}", id, this.timelineScript.Count);
			}
		}

		this.timelineScript.Add(scriptData);
	}
	private void SetPerson(string id, Person person) {
		this.persons[id] = person;
	}
	private void SetScene(string id, TimelineScene scene) {
		this.scenes[id] = scene;
	}
	private void SetAudio(string id, AdvancedAudioClip clip) {
		SingletonMonoBehaviour<AudioManager>.Instance.SetAudio(id, clip);
	}
	private void SetChapters(Chapter chapter) {
		this.chapters.Add(chapter);
	}
	/// <summary>
	/// Resolves hero or hero/smile: the part before the slash must be a top-level person, and what
	/// a missing sub person yields depends on GetSubPerson.
	/// </summary>
	public Person GetPerson(string id) {
		string[] idSplit = id.Split('/');
		Person person;
		if (!this.persons.TryGetValue(idSplit[0], out person)) {
			Debug.LogError("unknown person: " + id);
			return null;
		}
		return (idSplit.Length > 1) ? person.GetSubPerson(idSplit[1]) : person;
	}
	public TimelineScene GetScene(string id) {
		TimelineScene ret;
		// A missing scene is logged and null is returned.
		if (!this.scenes.TryGetValue(id, out ret)) {
			Debug.LogError("unknown scene: " + id);
		}
		return ret;
	}
	/// <summary>
	/// Returns the internal list itself, so callers see changes and can modify the chapters in
	/// place.
	/// </summary>
	public List<Chapter> GetChapters() {
		return this.chapters;
	}


	/// <summary>
	/// Rows starting with [ only switch the mode: [head] and [body] select a handler, and any other
	/// bracketed tag causes the rows after it to be ignored. Rows before any marker are ignored
	/// too, since the mode starts as unknown.
	/// </summary>
	private void ParseFromCSV(List<List<string>> lines) {
		var lineActions = new Dictionary<string, System.Action<List<string>>>{
			{"head", this.ParseFromCSVHeadLine},
			{"body", this.ParseFromCSVBodyLine}
		};
		string sectionName = "unknown";
		foreach (List<string> line in lines) {
			if (line.Count > 0 && line[0].StartsWith("[")) {
				switch (line[0]) {
					case("[head]"):
						sectionName = "head";
						break;
					case("[body]"):
						sectionName = "body";
						break;
					default:
						sectionName = "unknown";
						break;
				}
				continue;
			}
			if (lineActions.ContainsKey(sectionName)) {
				lineActions[sectionName](line);
			}
		}
	}

	// 外部参照: CSV読み込み用
	public static Dictionary<string, List<string>> CSV_HEAD_ROW = new Dictionary<string, List<string>>(){
		{"title", new List<string>(){ // タイトル画面の処理
			"command",    // (固定値) title
			"value",      // タイトル
		}},

		// 以下の行は、ヘッダ部分で処理、ロード、対象の登録が行われる
		{"person", new List<string>(){ // 登録人物
			"command",    // (固定値) person
			"id",         // 人物ID / スラッシュ区切りでサブ人物
			"name",       // 人物表示名
			"src",        // 画像ファイルタイプ / Resources.loadの書式
			"type"        // 画像の種別
		}},
		{"person_color", new List<string>(){ // 人物の文字色
			"command",    // (固定値) person_color
			"id",         // 人物ID
			"color"       // 文字色(RGB)
		}},
		{"bgm", new List<string>(){ // 事前に読み込むBGM
			"command",    // (固定値) bgm
			"filename",   // ファイル名
			"loop_start", // ループ開始時間
			"loop_end"    // ループの帰還地
		}},
		{"scene", new List<string>(){ // シーンの命名
			"command",        // (固定値) scene
			"name",           // シーン名
			"type",           // シーンの種別(movie, またはimage)
			"background",     // 背景画像
			"post_effect"     // エフェクト名
		}},
		{"chapter", new List<string>(){ // 章立ての処理
			"command",  // (固定値) chapter
			"title",    // 章題
			"filename", // ファイル名
			"type"      // 公開設定
		}},
		{"section", new List<string>(){ // 章の処理
			"command",  // (固定値) section
			"id",       // 節ID
			"type",     // 公開設定
			"title"     // 節の題名
		}},
		{"subsection", new List<string>(){ // 章のジャンプ先
			"command",     // (固定値) subsection
			"label_name",  // ラベル名
			"title"        // ジャンプ先の題名
		}},
	};

	// 外部参照: スクリプト読み込み用
	public static Dictionary<string, List<string>> CSV_BODY_ROW = new Dictionary<string, List<string>>(){
		// 以下は、ヘッダ部分でCHARACTER, SCENE, AUDIOに登録されていることを前提とした処理
		{"section", new List<string>(){ // 章立て
			"command",  // (固定値) section
			"action",   // 実施内容 / 開始と終了
			"id",       // 節ID
		}},
		{"scene", new List<string>(){ // 背景
			"command",  // (固定値) scene
			"name",     // シーン名
			"duration"  // 動画時間
		}},
		{"post_effect", new List<string>(){ // ポストエフェクト
			"command",         // (固定値) post_effect
			"name",            // シーン名
			"duration_before", // 動画時間
			"duration_after",  // 動画時間
		}},

		// 以下は、実処理
		{"say_effect", new List<string>(){ // 表情
			"command",    // (固定値) say_effect
			"effects"     // 表情の設定
		}},
		{"say", new List<string>(){ // キャラクターのセリフ
			"command",    // (固定値) say
			"side",       // 話者の位置
			"person_id",  // 話者ID
			"text",       // 表示文言
			"write_speed" // 文字送り速度
		}},
		{"emotion", new List<string>(){ // 表情
			"command",    // (固定値) emotion
			"side",       // 話者の位置
			"person_id",  // 話者ID
			"type",       // 表情
			"next"        // 次の処理の時間
		}},
		{"image", new List<string>(){ // 画像
			"command",   // (固定値) image
			"filename",  // ファイル名
			"duration",  // 表示する時間
		}},
		{"narration", new List<string>(){ // ナレーション
			"command",  // (固定値) narration
			"action",   // アニメーションの種類
			"text",     // 表示文言
			"effect",   // エフェクト
			"duration", // 表示する時間
		}},
		{"message_tip", new List<string>(){ // 説明
			"command",   // (固定値) message_tip
			"text",      // 表示文言
			"duration",  // 表示する時間
		}},
		{"bgm", new List<string>(){ // BGM
			"command",          // (固定値) bgm
			"filename",         // ファイル名
			"fade_duration",    // フェードインアウトの時間
			"volume",           // 音量
			"loop",             // ループするか
			"filename_sync"     // ファイル名を再代入するかどうか
		}},
		{"se", new List<string>(){ // SE
			"command",   // (固定値) se
			"filename",  // ファイル名
			"volume",    // 音量
		}},
		{"select", new List<string>(){ // 選択肢
			"command",    // (固定値) select
			"caption",    // 表題
			"label_name"  // ジャンプ先のラベル名
		}},
		{"select_option", new List<string>(){ // 選択肢
			"command",    // (固定値) select_option
			"caption",    // 表題
			"expr",       // 条件式
			"type"        // スキップ設定
		}},
		{"label", new List<string>(){ // ラベル
			"command",    // (固定値) label
			"name",       // ラベル名
			"save"        // セーブするかどうか
		}},
		{"goto", new List<string>(){ // ジャンプ
			"command",     // (固定値) goto
			"label_name",  // ジャンプ先のラベル名
			"expr",        // ジャンプ条件 / Storageの変数のみ参照可能
		}},
		{"titlescreen", new List<string>(){ // タイトル
			"command",    // (固定値) titlescreen
			"wait_time",  // ウェイト
			"type",       // タイトル
		}},
		{"main_menu", new List<string>(){ // メインメニュー
			"command",    // (固定値) main_menu
			"action",     // 実施内容(enable, hide)
		}},
		{"flag", new List<string>(){ // フラグ管理
			"command",    // (固定値) flag
			"expr",       // 条件式
		}},
		{"camera_effect", new List<string>(){ // カメラエフェクト
			"command",    // (固定値) camera_effect
			"action",     // 実施内容 / 開始と終了
			"type",       // エフェクト種別
		}},
		{"stage_effect", new List<string>(){ // ステージエフェクト
			"command",    // (固定値) stage_effect
			"action",     // 実施内容 / 開始と終了
			"type",       // エフェクト種別
		}},
		{"actor_effect", new List<string>(){ // キャラクターエフェクト
			"command",    // (固定値) actor_effect
			"side",       // キャラクターの位置関係
			"action",     // 実施内容 / 開始と終了
			"type",       // エフェクト種別
		}},
		{"nothing", new List<string>(){ // 無
			"command",    // (固定値) nothing
			"duration",   // 表示する時間
		}},
		{"clear_timeline", new List<string>(){ // タイムラインリセット
			"command",    // (固定値) clear_timeline
			"type",       // リセット情報
		}},
		{"clear_person", new List<string>(){ // サイドリセット
			"command",    // (固定値) clear_person
			"side",       // リセットするサイド(left, right, center, all選択可能)
		}},
		{"chapter_title", new List<string>(){ // 章立て用タイトル
			"command",    // (固定値) chapter_title
			"action",     // 実施内容 / 開始と終了
			"text1",      // 表示文言
			"text2",      // 表示文言
			"effect",     // 背景エフェクト
		}},
		{"gameover", new List<string>(){ // 任意のラベルにジャンプする
			"command",    // (固定値) gameover
			"label_name",  // ジャンプ先のラベル名
		}},
		{"app", new List<string>(){ // アプリ共通
			"command",    // (固定値) app
			"action",     // どういう状況にすればよいか
		}},
		{"open_link", new List<string>(){ // リンク
			"command",    // (固定値) open_link
			"id",         // リンク先ID
		}},
		{"ad", new List<string>(){ // 広告
			"command",    // (固定値) ad
			"type",       // 広告種別
		}},
		{"store", new List<string>(){ // ストア
			"command",    // (固定値) store
			"action",     // やること
			"id",         // 商品ID
		}},
	};
}
