/*
 * Runs a scripted scene timeline, one row at a time, and drives the dialogue UI, actors, audio,
 * post-processing, ads and store from those rows. ForwardTimeline reads the row at counter, sets
 * waiting, sends the row to a handler looked up by its "command" value, and then increments
 * counter. Each handler ends by calling CommandDone, directly or from a delayed callback. A delay
 * of zero or more re-enters ForwardTimeline on its own, and a negative delay stops until a tap or
 * auto-forward. Taps, a one-second long press that turns on auto-forward, and Update all feed
 * ForwardTimeline. The waiting, waitingAutoForward and blockingAction state decides whether a call
 * advances the timeline, finishes the current line, or does nothing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;

public class TimelineManager : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
	/// <summary>
	/// Parameterless callback kept in blockingAction, so a tap can finish the running command
	/// early.
	/// </summary>
	private delegate void BlockingActionDelegate();
	/// <summary>
	/// Signature of every command handler; the argument is one script row, keyed by column name.
	/// </summary>
	private delegate void CommandDelegate(Dictionary<string, string> scriptPart);

	/*
	 * constants
	 */
	private static class Constants
	{
		public const string TITLESCENE = "Title";
		public const string MAINSCENE = "Main";
		public const string MANAGERSCENE = "ManagerScene";
	}

	/*
	 * variables
	 */
	public readonly Dictionary<string, string> APP_URLS = new Dictionary<string, string>
	{
		{"futsuboku", Common.CONST.URL_STORE_ANDROID_FUTSUBOKU},
		{"ib", Common.CONST.URL_STORE_ANDROID_IB},
		{"kaiikeijiban", Common.CONST.URL_STORE_ANDROID_KAIIKEIJIBAN},
	};
	/// <summary>
	/// Maps a row's "command" value to its handler. Start fills it, and a command with no entry is
	/// skipped through CommandDone(0).
	/// </summary>
	private Dictionary<string, CommandDelegate> handleCommands = null;
	private Timeline timeline = null;
	public Timeline Timeline { get { return timeline; } }
	private TimelineScene scene = null;
	/// <summary>
	/// Index of the row ForwardTimeline reads next. While a handler runs, counter is already one
	/// past that handler's row, because ForwardTimeline increments it after dispatch.
	/// </summary>
	private int counter = 0;
	private bool isReady = false;
	/// <summary>
	/// True from CommandBlock until CommandDone clears it. While it is set, a forward call can only
	/// run the blocking action.
	/// </summary>
	private bool waiting = false;
	/// <summary>
	/// Set for the 0.5 second gap between auto-forward steps, so Update cannot advance on every
	/// frame.
	/// </summary>
	private bool waitingAutoForward = false;
	/// <summary>
	/// Effects gathered by say_effect rows and added to the next say. InitSayEffects resets the
	/// list once that say finishes.
	/// </summary>
	private List<string> sayEffects = null;
	private StorageData storageData;
	private BlockingActionDelegate blockingAction = null;
	/// <summary>
	/// Row index that blockingAction belongs to, so a stale call cannot fire a newer line's action.
	/// </summary>
	private int blockingCounter = 0;
	private NextIndicator indicator;
	private BalloonView balloonView;
	private bool isAutoForward = false;
	private Coroutine coroutineWaitLongPress = null;
	private Coroutine coroutineWaitingAutoForward = null;
	/// <summary>
	/// Name of the post-processing profile last requested, used to skip a request for the profile
	/// already active.
	/// </summary>
	private string postEffect = "";
	private PostProcessVolume postProcessVolume = null;

	public bool ImportTimeLineFromCSV(string csvPath)
	{
		// Resets effects and flags before the new script is loaded, so state from the old timeline
		// does not leak into it.
		this.InitTimeline();
		return this.timeline.ImportTimeLineFromCSV(csvPath);
	}

	private void InitSayEffects()
	{
		this.sayEffects = new List<string>();
	}

	private Dictionary<string, string> GetScriptPart()
	{
		// Returns null past the end of the script, so callers can stop without reading out of
		// range.
		if (this.timeline.TimelineScript.Count <= this.counter)
		{
			return null;
		}
		
		return this.timeline.TimelineScript[this.counter];
	}

	private void ForwardTimeline()
	{
		// Ignores input that arrives before Start has built the handler map and the timeline.
		if (!this.isReady)
		{
			return;
		}

		if (this.waiting)
		{
			if (!this.isAutoForward)
			{
				// A tap while a command is running finishes that command early. counter - 1 is the
				// running row, because counter was incremented just after dispatch.
				this.DoBlockingAction(this.counter - 1);
			}
			return;
		}

		if (this.waitingAutoForward)
		{
			return;
		}

		if (this.coroutineWaitingAutoForward != null)
		{
			this.StopCoroutine(this.coroutineWaitingAutoForward);
			this.coroutineWaitingAutoForward = null;
		}

		// At the end of the script, effects and flags are reset, but counter is left where it is,
		// so later calls keep landing here.
		if (this.IsEndOfScript())
		{
			this.InitTimeline();
			return;
		}

		Dictionary<string, string> scriptPart = this.GetScriptPart();
		// Rows with an empty command advance without blocking, so no wait or indicator change
		// takes place.
		if (scriptPart == null || scriptPart["command"] == "")
		{
			this.IncrementCounter();
			return;
		}

		// waiting must be set before dispatch, because handlers may call CommandDone
		// synchronously.
		this.CommandBlock();

		CommandDelegate function;
		if (this.handleCommands.TryGetValue(scriptPart["command"], out function))
		{
			function(scriptPart);
		}
		else
		{
			this.CommandDone(0);
		}

		// Runs after the handler returns. This is safe because a CommandDone delay of zero or more
		// always yields at least one fixed update before ForwardTimeline re-enters, so the
		// increment always lands first.
		this.IncrementCounter();
	}

	private void CommandBlock()
	{
		this.waiting = true;
		this.indicator.Hide();
	}

	private bool IsEndOfScript()
	{
		return (this.counter >= this.timeline.TimelineScript.Count);
	}

	private void InitTimeline()
	{
		// Also called from Start before timeline exists, so this path must not touch the timeline.
		this.InitSayEffects();
		PostEffect postEffect = Camera.main.GetComponent<PostEffect>();
		if (postEffect != null)
		{
			postEffect.enabled = false;
			postEffect.Effect = null;
		}
		this.storageData.RemoveFlags();
	}

	//------------------------------------------------------------------------------
	// コマンドの定義
	//------------------------------------------------------------------------------

	private void HandleCommandSection(Dictionary<string, string> scriptPart)
	{
		// Keeps a per-section status that only moves from empty to "begin" to "end", and logs
		// analytics only on the first two transitions. For example, replaying a finished section
		// leaves "end" in place and logs nothing. "begin" also saves a resume label,
		// "timelineName:" plus the label prefix and the id, so a restart re-imports this timeline.
		// An unknown action rewrites the old value unchanged.
		string labelNameFormat = "{0}:" + Timeline.LABELNAME_PREFIX + "{1}";
		string statusKey = Timeline.SECTIONSTATUS_PREFIX + scriptPart["id"];
		string oldValue = this.storageData.Get<string>(statusKey, "");
		AnalyticsClient analytics = GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>();

		switch (scriptPart["action"])
		{
			case "begin":
				labelNameFormat = string.Format(labelNameFormat, timeline.Name, scriptPart["id"]);
				this.storageData.Set("_last_label", labelNameFormat);
				if (oldValue != "end") {
					oldValue = "begin";
					analytics.LogSection(scriptPart["action"], scriptPart["id"]);
				}
				break;
			case "end":
				this.storageData.Set("_last_label", "");
				if (oldValue == "begin") {
					oldValue = "end";
					analytics.LogSection(scriptPart["action"], scriptPart["id"]);
				}
				break;
			case "touch":
				if (oldValue != "end") {
					oldValue = "begin";
				}
				break;
		}

		this.storageData.Set(statusKey, oldValue);
		this.storageData.Save();

		this.CommandDone(0);
	}
	
	private void HandleCommandScene(Dictionary<string, string> scriptPart)
	{
		// A request for the scene already shown completes at once, without clearing balloons or
		// actors.
		string name = scriptPart["name"];

		if (scene != null && scene.Name == name)
		{
			this.CommandDone(0);
			return;
		}
		
		// clear()
		this.ClearTimeline();
		this.ClearPerson("both");
		
		// The duration is in milliseconds and falls back to 1000 when it cannot be parsed.
		float duration = float.TryParse(scriptPart["duration"], out duration) ? duration : 1000;
		scene = this.timeline.GetScene(name);

		Transform background_transform = this.transform.Find("SceneBackground");

		background_transform.GetComponent<FadingImage>().SetImage(scene.Background, duration);

		string postEffect = (scene.PostEffect != "") ? scene.PostEffect : "Default";
		// The post effect uses half the scene duration for each of its fade-out and fade-in steps.
		this.ChangePostEffect(postEffect, duration / 2);
		
		this.Sleep(() => {
			float doNext = float.Parse(scriptPart["doNext"]);
			if (doNext < 0) {
				doNext = 0;
			}

			this.CommandDone(doNext);
		}, duration);
	}
	
	private void HandleCommandPostEffect(Dictionary<string, string> scriptPart)
	{
		// The profile name is chosen in order: the row's name, then the current scene's effect,
		// then "Default".
		float durationBefore = float.TryParse(scriptPart["duration_before"], out durationBefore) ? durationBefore : 1000;
		float durationAfter = float.TryParse(scriptPart["duration_after"], out durationAfter) ? durationAfter : -1;

		string postEffect;
		if (scriptPart["name"] != "")
		{
			postEffect = scriptPart["name"];
		}
		else if (scene.PostEffect != "")
		{
			postEffect = scene.PostEffect;
		}
		else
		{
			postEffect = "Default";
		}

		// When the change is refused, the command continues at once and ignores doNext.
		if (this.ChangePostEffect(postEffect, durationBefore, durationAfter) == false)
		{
			this.CommandDone(0);
			return;
		}

		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}

		this.CommandDone(doNext);
	}

	/**
	 * PostEffect プロファイルを変更する
	 * @param string postEffect プロファイル名
	 * @param float duration_before 前のプロファイルからの遷移時間
	 * @param float duration_after 後のプロファイルからの遷移時間
	 * @return bool 実行可能なら true
	 */
	private bool ChangePostEffect(string postEffect, float duration_before, float duration_after = -1)
	{
		// The first three checks return false with nothing changed: no volume, the same profile
		// already requested, or the "*" marker.
		if (this.postProcessVolume == null)
		{
			return false;
		}

		if (this.postEffect == postEffect)
		{
			return false;
		}

		if (postEffect == "*")
		{
			return false;
		}

		// The profile name is recorded before loading, so a name that fails to load still blocks a
		// repeat request for it.
		this.postEffect = postEffect;

		// Both fades last at least 200 ms. A negative duration_after copies duration_before, so
		// ("X", 100) gives 200 ms for each fade.
		if (duration_before < 200)
		{
			duration_before = 200;
		}

		if (duration_after < 0)
		{
			duration_after = duration_before;
		}
		else if (duration_after < 200)
		{
			duration_after = 200;
		}

		// 消す
		iTween.Stop(this.gameObject);
		iTween.ValueTo(this.gameObject, iTween.Hash(
			"from", this.postProcessVolume.weight,
			"to", 0, 
			"time", duration_before / 1000f,
			"onupdatetarget", this.gameObject,
			"onupdate", "PostProcessVolumeUpdater",
			"easeType", iTween.EaseType.easeInOutSine
		));

		// 出す
		if (postEffect != "")
		{
			PostProcessProfile effect = null;
			bool retval = false;

			try
			{
				effect = (PostProcessProfile)Resources.Load("PostProcessProfile/" + postEffect, typeof(PostProcessProfile));
				retval = (effect != null);
			}
			catch
			{
				Debug.Log("cannot load " + postEffect);
				retval = false;
			}

			if (retval)
			{
				// 出すタイミングを調整
				this.Sleep(() => {
					this.postProcessVolume.profile = effect;
					iTween.Stop(this.gameObject);
					iTween.ValueTo(this.gameObject, iTween.Hash(
						"from", 0,
						"to", 1, 
						"time", duration_after / 1000f,
						"onupdatetarget", this.gameObject,
						"onupdate", "PostProcessVolumeUpdater",
						"easeType", iTween.EaseType.easeInOutSine
					));
				}, duration_before);
			}
		}

		// Returns true even when the profile failed to load, because the fade-out has already
		// started.
		return true;
	}
	
	/// <summary>
	/// iTween calls this by name through "onupdate", so renaming the method silently stops the
	/// fades.
	/// </summary>
	private void PostProcessVolumeUpdater(float weight)
	{
		if (this.postProcessVolume == null)
		{
			return;
		}

		this.postProcessVolume.weight = weight;
	}

    // effects="extend apply_writing_effect"
	private void HandleCommandSayEffect(Dictionary<string, string> scriptPart)
	{
		// Effects are space-separated, and each piece is appended as given, including empty
		// pieces.
		string[] effects = scriptPart["effects"].Split(' ');
		foreach (string effect in effects)
		{
			this.sayEffects.Add(effect);
		}
		this.CommandDone(0);
	}

    // person_id="himari" text="なめこみそ" side="left" write_speed="1" doNext="0"
	private void HandleCommandSay(Dictionary<string, string> scriptPart)
	{
		// An unknown person logs an error and skips the line.
		Person person = this.timeline.GetPerson(scriptPart["person_id"]);

        if (person == null)
        {
            Debug.LogErrorFormat("unknown perosn: {0}", scriptPart["person_id"]);
            this.CommandDone(0);
            return;
        }

		string text = scriptPart["text"];
		// Embedded expressions are resolved by StorageData before the length is measured, so the
		// typing time matches the shown text.
		text = this.storageData.EvalString(text);

        float write_speed = 1;
        if (float.TryParse(scriptPart["write_speed"], out write_speed) == false)
        {
            write_speed = 1;
        }

		// This is the typing time in milliseconds. For example, 20 characters at write_speed 2
		// wait 10 times MILLISECONDS_PER_CHAR.
		float wait_time = text.Length * Common.CONST.MILLISECONDS_PER_CHAR / write_speed;

		Transform actorView_transform = this.transform.Find("ActorView");
		ActorView actorView = actorView_transform.GetComponent<ActorView>();

		actorView.ChangeStatus(scriptPart["side"], "Focused", person);

		List<string> effects = actorView.GetEffects(scriptPart["side"]);
		effects.AddRange(this.sayEffects);
		
		GameObject balloonView_content = (this.transform.Find("BalloonView/Viewport/Content")) ? this.transform.Find("BalloonView/Viewport/Content").gameObject : null;

		// Picks the last balloon container, so consecutive lines from the same person and side
		// share one container.
		BalloonContainer balloonContainer = (balloonView_content && balloonView_content.transform.childCount > 0) ? balloonView_content.transform.GetChild(balloonView_content.transform.childCount - 1).GetComponent<BalloonContainer>() : null;

		if (balloonContainer == null || balloonContainer.IsSameContainer(scriptPart["side"], person) == false)
		{
			BalloonContainer prefab = Resources.Load<BalloonContainer>("Prefabs/Main/BalloonContainer");
			balloonContainer = Instantiate(prefab, balloonView_content.transform);
			balloonContainer.SetSide(scriptPart["side"]);
			balloonContainer.SetPerson(person);
			// overlap_after is added only by the previous say's "overlap" branch, so this
			// container is stacked over the previous one.
			if (this.sayEffects.Contains("overlap_after"))
			{
				//前の吹き出しコンテナを重ねる
				balloonContainer.DoOverlap();
			}
			balloonContainer.transform.SetParent(balloonView_content.transform);
		}
		
		Balloon balloon = balloonContainer.AddBalloon(person, text, effects, write_speed);

		this.balloonView.AddBalloon(balloon);
		this.balloonView.ShowNewestBalloons();

		// With "overlap", the next row starts at 90% of the typing time. Passing overlap_after on
		// makes the next say build a new, overlapping container.
		if (this.sayEffects.Contains("overlap"))
		{
			this.Sleep(() => {
				this.InitSayEffects();
				this.sayEffects.Add("overlap_after");
				this.CommandDone(0);
            }, wait_time * 0.9f);
		}
		else if (float.Parse(scriptPart["doNext"]) >= 0)
		{
            this.Sleep(() => {
                this.InitSayEffects();
                this.CommandDone(float.Parse(scriptPart["doNext"]));
            }, wait_time);
        }
		else
        {
			// When doNext is negative, the line waits for a tap. A tap while typing, sent through
			// ForwardTimeline's DoBlockingAction(counter - 1), or the end-of-typing timer,
			// whichever comes first, shows the full text and calls CommandDone(-1).
			int counter_backup = this.counter;

			this.SetBlockingAction(counter_backup, () => {
				balloonContainer.ShowAllText();
				this.InitSayEffects();
				this.CommandDone(-1);
			});

			this.Sleep(() => {
				this.DoBlockingAction(counter_backup);
			}, wait_time);
        }
	}

	/// <summary>
	/// Only one blocking action exists at a time. Setting a new one replaces the one before.
	/// </summary>
	private void SetBlockingAction(int blockingCounter, BlockingActionDelegate callback)
	{
		this.blockingAction = callback;
		this.blockingCounter = blockingCounter;
	}

	/// <summary>
	/// Runs the action at most once, because it is cleared after running. A row index that no
	/// longer matches makes a late timer from an earlier line do nothing.
	/// </summary>
	private void DoBlockingAction(int blockingCounter)
	{
		if (this.blockingCounter != blockingCounter)
		{
			return;
		}

		if (this.blockingAction != null )
		{
			this.blockingAction();
			this.blockingAction = null;
		}
	}

    // person_id="himari" side="left" type="exclamation" doNext="0" next="false"
    private void HandleCommandEmotion(Dictionary<string, string> scriptPart)
	{
		// Emotions need a scene. Without one, the row is skipped with an error.
		if (this.scene == null)
		{
			Debug.LogError("scene is not set");
			this.CommandDone(0);
			return;
		}

		Person person = this.timeline.GetPerson(scriptPart["person_id"]);

        if (person == null)
        {
            Debug.LogErrorFormat("unknown perosn: {0}", scriptPart["person_id"]);
            this.CommandDone(0);
            return;
        }

		Transform actorView_transform = this.transform.Find("ActorView");
		ActorView actorView = actorView_transform.GetComponent<ActorView>();

		bool next = false;
		// A missing or unparsable "next" counts as false, which waits for the emotion to end.
		if(bool.TryParse(scriptPart["next"], out next) == false) {
			next = false;
		}

		if (next == false) // 終了を待つ
		{
			actorView.PlayEmotion(scriptPart["side"], person, scriptPart["type"], () => {
				float doNext = float.Parse(scriptPart["doNext"]);
				if (doNext < 0) {
					doNext = 0;
				}

				this.CommandDone(doNext);
			});
		}
		else
		{
			actorView.PlayEmotion(scriptPart["side"], person, scriptPart["type"], null);
			float doNext = float.Parse(scriptPart["doNext"]);
			if (doNext < 0) {
				doNext = 0;
			}

			this.CommandDone(doNext);
		}
	}

	private void HandleCommandImage(Dictionary<string, string> scriptPart)
	{
		// Duration is in milliseconds, with a default of 1000.
		Transform fullscreenImage_transform = this.transform.Find("FullscreenImage");

		FadingImage fadingImage = fullscreenImage_transform.GetComponent<FadingImage>();

		float duration;
        if (float.TryParse(scriptPart["duration"], out duration) == false)
        {
            duration = 1000;
        }

		if (scriptPart["filename"] != null && scriptPart["filename"] != "")
		{
			// When the image is shown, doNext is passed through unclamped, so a negative value
			// waits for a tap after the fade.
			fadingImage.SetImage(scriptPart["filename"], duration);
			this.Sleep(() => {
				this.CommandDone(float.Parse(scriptPart["doNext"]));
			}, duration);
		}
		else
		{
			// When the image is hidden, the code waits a fixed 1000 ms, then passes the fade
			// duration to CommandDone as its delay.
			fadingImage.Hide(duration);
            this.Sleep(() => {
                this.CommandDone(duration);
            }, 1000);
		}
	}
	
	private void HandleCommandNarration(Dictionary<string, string> scriptPart)
	{
		// The fade duration defaults to 400 ms.
		string action = scriptPart["action"];
		string text = scriptPart["text"];
		float duration;
        if (float.TryParse(scriptPart["duration"], out duration) == false)
        {
            duration = 400;
        }

		float doNext = float.Parse(scriptPart["doNext"]);

        // レイアウト
		Transform narrationView_transform = this.transform.Find("NarrationView");
		NarrationView narration = narrationView_transform.GetComponent<NarrationView>();

		switch (action)
		{
			case "show":
				narration.SetEffect(scriptPart["effect"].Split(' '));
				narration.SetText(text);
				narration.SetFadeDuration(duration);
				if (narration.Show())
				{
					// When Show reports true, the wait is doubled, presumably to cover a fade out
					// and a fade in.
					duration *= 2;
				}
				break;
			case "hide":
				narration.SetFadeDuration(duration);
				narration.Hide();
				// Only "hide" clamps doNext. A "show" with a negative doNext waits for a tap after
				// the fade.
				if (doNext < 0) {
					doNext = 0;
				}
				break;
			default:
				Debug.LogError("unknown option: " + action);
				break;
		}

        this.Sleep(() => {
			this.CommandDone(doNext);
        }, duration);
	}

	private void HandleCommandMessageTip(Dictionary<string, string> scriptPart)
	{
		// The tip's display time defaults to 4000 ms, but the timeline continues after doNext
		// without waiting for the tip.
		float duration;
        if (float.TryParse(scriptPart["duration"], out duration) == false)
        {
            duration = 4000;
        }
		string text = scriptPart["text"];

		this.ShowMessage(text, duration);
		
		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}
	
	private void ShowMessage(string text, float duration = 2000)
	{
		Transform messageTipTransform = this.transform.Find("MessageTip");
		MessageTip messageTip = messageTipTransform.GetComponent<MessageTip>();
		// Empty text hides the tip instead of showing an empty one.
		if (text != "")
		{
			messageTip.Show(text, duration);
		}
		else
		{
			messageTip.Hide();
		}
	}

	private void HandleCommandBGM(Dictionary<string, string> scriptPart)
	{
		int duration = int.Parse(scriptPart["fade_duration"]);
		float volume = float.Parse(scriptPart["volume"]);
		
		bool loop;
		// A missing or invalid "loop" value leaves loop false.
		bool.TryParse(scriptPart["loop"], out loop);
		
		AudioManager.Instance.FadeBGM(scriptPart["filename"], duration, volume, loop, scriptPart["filename_sync"]);
		
		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}
	
	private void HandleCommandSE(Dictionary<string, string> scriptPart)
	{
		float volume = 1.0f;
		// An empty volume plays the sound at 1.0.
		if(scriptPart["volume"] != "") {
			volume = float.Parse(scriptPart["volume"]);
		}
		
		AudioManager.Instance.PlaySE(scriptPart["filename"], volume);
		
		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}

	/// <summary>
	/// The select dialog is built now, but its options are read one fixed update later or more,
	/// once the sleep's predicate allows. By then ForwardTimeline has moved counter past the select
	/// row.
	/// </summary>
	private void HandleCommandSelect(Dictionary<string, string> scriptPart)
	{
		Transform canvas_transform = this.transform;
		SelectView prefab = Resources.Load<SelectView>("Prefabs/Common/SelectView");
		SelectView selectView = Instantiate(prefab, canvas_transform);
		selectView.name = "SelectDialog" + scriptPart["lineNumber"];
		selectView.transform.SetParent(canvas_transform, false);
		
		this.Sleep(() => {
			selectView.SetText(scriptPart["caption"]);

			// Consumes the select_option rows that follow. Each row adds a button and moves
			// counter forward; the first other row stops the loop.
			while (!this.IsEndOfScript())
			{
				if (!this.HandleCommandSelectOption(this.GetScriptPart(), selectView))
				{
					break;
				}
			}

            // When no option can be chosen, the dialog closes and the timeline jumps to
            // label_name. IncrementCounter balances the decrement in GotoLabel, because this code
            // runs outside ForwardTimeline.
            if (selectView.CanSelect())
            {
                selectView.Show(false);
            }
            else
            {
				selectView.HideFinish();
				this.GotoLabel(scriptPart["label_name"]);
				this.IncrementCounter();
            }
		}, 0, () => { return !selectView.isShown; });
	}

	private bool HandleCommandSelectOption(Dictionary<string, string> scriptPart, SelectView selectView)
	{
		// Steps counter back onto the last option row. Since select_option has no handler, that
		// row is skipped through CommandDone(0) when forwarding resumes.
		if (!(scriptPart != null && scriptPart["command"] == "select_option"))
		{
			--this.counter;
			return false;
		}

		string type = scriptPart["type"];
		// An option chosen before, recorded per script line number, is shown disabled.
		int selected = this.storageData.Get<int>("@select_option_" + scriptPart["lineNumber"], 0);
		if (selected == 1)
			type = "disabled";

		selectView.AddButton(scriptPart["caption"], () => {
			this.storageData.Set("@select_option_" + scriptPart["lineNumber"], 1);
			// An expression containing "=" sets flags and continues. Any other non-empty
			// expression is a label to jump to. An empty one just continues.
			if (scriptPart["expr"].Contains("="))
			{
				this.storageData.SetFlagsRaw(scriptPart["expr"]);
				this.CommandDone(0);
			}
			else if (scriptPart["expr"] != "")
			{
				this.GotoLabel(scriptPart["expr"]);
				this.IncrementCounter();
			}
			else
			{
				this.CommandDone(0);
			}
		}, type);
		
		++this.counter;
		return true;
	}

	private void HandleCommandLabel(Dictionary<string, string> scriptPart)
	{
		bool save;
		// An unparsable "save" counts as false. A saved label uses the form "timelineName:label",
		// which GotoLabel splits on resume.
		bool.TryParse(scriptPart["save"], out save);
		
		if (save)
		{
			storageData.Set("_last_label", timeline.Name + ":" + scriptPart["name"]);
			storageData.Save();
		}

		this.CommandDone(0);
	}

	private void HandleCommandGoto(Dictionary<string, string> scriptPart)
	{
		string labelName = scriptPart["label_name"];
		string expr = scriptPart["expr"];
		// An empty expression always jumps. Otherwise the jump happens only when the flags match,
		// and the row falls through when they do not.
		if (expr == "" || this.storageData.IsMatchFlag(expr))
		{
			this.GotoLabel(labelName);
		}
		else
		{
			this.CommandDone(0);
		}
	}
	
	private void HandleCommandTitleScreen(Dictionary<string, string> scriptPart)
	{
        // A wait time of -1 is passed on when none is given. This row never calls CommandDone, so
        // waiting stays set while the title scene loads.
        float waitTime = -1;
        if (float.TryParse(scriptPart["wait_time"], out waitTime) == false)
        {
            waitTime = -1;
        }

		this.GotoTitle(waitTime, scriptPart["type"].Split(' '));
	}
	
	private void HandleCommandMainMenu(Dictionary<string, string> scriptPart)
	{
		Transform menuButton = this.transform.Find("MenuButton");
		MenuButton menu = menuButton.GetComponent<MenuButton>();
		
		// Any action other than "show" hides the menu button.
		if (scriptPart["action"] == "show")
		{
			menu.Show();
		}
		else
		{
			menu.Hide();
		}

		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}

	private void HandleCommandFlag(Dictionary<string, string> scriptPart)
	{
		this.storageData.SetFlagsRaw(scriptPart["expr"]);
		this.CommandDone(0);
	}

	private void HandleCommandCameraEffect(Dictionary<string, string> scriptPart)
	{
		PostEffect postEffect = Camera.main.GetComponent<PostEffect>();
		// Other actions leave the camera effect as it is but still continue.
		switch (scriptPart["action"])
		{
			case "begin":
				postEffect.EnableEffect(scriptPart["type"]);
				break;
			case "end":
				postEffect.DisableEffect(scriptPart["type"]);
				break;
		}
		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}
	
	private void HandleCommandStageEffect(Dictionary<string, string> scriptPart)
	{
		string type = scriptPart["type"];
		// "shake" drives the Animator, and any other type is played by EffectView.
		if (type == "shake")
		{
			this.ShakeStage(scriptPart["action"]);
		}
		else
		{
			Transform effectView_transform = this.transform.Find("EffectView");
			effectView_transform.GetComponent<EffectView>().PlayEffect(scriptPart["type"]);
		}
		float doNext = float.Parse(scriptPart["doNext"]);
		if (doNext < 0) {
			doNext = 0;
		}
		this.CommandDone(doNext);
	}

	public void ShakeStage(string type = "")
	{
		// An empty or unknown type plays a single shake.
		switch (type)
		{
			case "once":
				this.GetComponent<Animator>().SetTrigger("ShakeOnce");
				break;
			case "begin":
				this.GetComponent<Animator>().SetTrigger("ShakeBegin");
				break;
			case "end":
				this.GetComponent<Animator>().SetTrigger("ShakeEnd");
				break;
			default:
				this.GetComponent<Animator>().SetTrigger("ShakeOnce");
				break;
		}
	}
	
	private void HandleCommandActorEffect(Dictionary<string, string> scriptPart)
	{
		Transform actorView_transform = this.transform.Find("ActorView");
		actorView_transform.GetComponent<ActorView>().PlayEffect(
			scriptPart["side"],
			scriptPart["action"],
			scriptPart["type"]
		);
        float doNext = float.Parse(scriptPart["doNext"]);
        if (doNext < 0)
        {
            doNext = 0;
        }
		this.CommandDone(doNext);
	}
	
	/// <summary>
	/// Handles the command nothing.
	/// </summary>
	/// <param name="scriptPart">Script part.</param>
	/// <example>
	/// <code>
	/// duration="wait" 
	/// duration="300"
	/// </code>
	/// </example>
	private void HandleCommandNothing(Dictionary<string, string> scriptPart)
	{
		// If duration does not parse, as with "wait", doNext is tried instead. If neither parses,
		// the row waits for a tap. For example, duration="300" continues after 300 ms.
		float waitTime;
		if(float.TryParse(scriptPart["duration"], out waitTime) || float.TryParse(scriptPart["doNext"], out waitTime)) {
			this.CommandDone(waitTime);
		} else {
			this.CommandDone(-1);
		}
	}
	
	private void HandleCommandClearTimeline(Dictionary<string, string> scriptPart)
	{
        this.ClearTimeline();

		float waitTime;
		string type = scriptPart["type"];
		// "quick" resets actors through ReadyAllQuick. Anything else uses the normal reset of both
		// sides.
		if (type == "quick")
		{
			Transform actorView_transform = this.transform.Find("ActorView");
			actorView_transform.GetComponent<ActorView>().ReadyAllQuick();
		}
		else
		{
			this.ClearPerson("both");
		}

		waitTime = float.Parse(scriptPart["doNext"]);
		// The wait is at least 300 ms, so doNext=-1 continues after 300 ms instead of waiting for
		// a tap.
		if (waitTime < 300)
		{
			waitTime = 300;
		}
		this.CommandDone(waitTime);
	}

	private void ClearTimeline()
	{
		// Destroys every balloon container. Unity destroys objects at the end of the frame, so
		// removing them during this loop does not disturb it.
		foreach (Transform child_transform in this.transform.Find("BalloonView/Viewport/Content"))
        {
            GameObject.Destroy(child_transform.gameObject);
        }

		this.balloonView.ClearBalloons();
	}
	
	private void HandleCommandClearPerson(Dictionary<string, string> scriptPart)
	{
		this.ClearPerson(scriptPart["side"]);
		// As with clear_timeline, the wait is at least 300 ms.
		float waitTime = float.Parse(scriptPart["doNext"]);
		if (waitTime < 300)
		{
			waitTime = 300;
		}
		this.CommandDone(waitTime);
	}

	private void ClearPerson(string side)
	{
		Transform actorView_transform = this.transform.Find("ActorView");
		ActorView actorView = actorView_transform.GetComponent<ActorView>();
		// "both" resets every actor. Any other value is passed to ActorView as a single side and
		// set to "Ready".
		if (side == "both")
		{
			actorView.ReadyAll();
		}
		else
		{
			actorView.ChangeStatus(side, "Ready", null);
		}
	}

	// scene.chapter_title  effect="boku_no fade_in" text1="陽乃マイセルフ編" text2="一歩目" next="-1"
	private void HandleCommandChapterTitle(Dictionary<string, string> scriptPart)
	{
		float doNext = float.Parse(scriptPart["doNext"]);
		Transform chapterTitle_transform = this.transform.Find("ChapterTitle");
		ChapterTitle chapterTitle = chapterTitle_transform.GetComponent<ChapterTitle>();
		switch (scriptPart["action"])
		{
			case "show":
				chapterTitle.SetEffect(scriptPart["effect"].Split(' '));
				chapterTitle.SetText(scriptPart["text1"], scriptPart["text2"]);
				chapterTitle.Show();
				break;
			case "hide":
				// Only "hide" clamps doNext. A "show" with a negative doNext waits for a tap with
				// the title on screen.
				if (doNext < 0) {
					doNext = 0;
				}
				chapterTitle.Hide();
				break;
		}
		this.CommandDone(doNext);
	}
	
	private void HandleCommandGameover(Dictionary<string, string> scriptPart)
	{
		// The dialog itself never calls CommandDone. The timeline resumes only through GotoLabel
		// or by leaving for the title scene.
		AnalyticsClient analytics = GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>();
		AdClient adClient = GameObject.Find("AdClient").GetComponent<AdClient>();
		Transform canvas_transform = this.transform;
		SelectView prefab = Resources.Load<SelectView>("Prefabs/Common/SelectView");
		SelectView selectView = Instantiate(prefab, canvas_transform);
		selectView.name = "GameoverDialog";
		selectView.SetText(Common.CONST.DIALOG_MAIN_GAMEOVER);
		selectView.AddButton(Common.CONST.BUTTON_MAIN_GAMEOVER_CONTINUE, () => {
			analytics.LogButton("button_main_gameover_continue");
			adClient.SetRewardValidCallback(() => {
				this.GotoLabel(scriptPart["label_name"]);
				this.IncrementCounter();
			});
			adClient.SetRewardInvalidCallback(() => {
				this.GotoTitle();
			});
			// When the ad cannot be shown, continue is granted without it.
			bool result = adClient.ShowRewardAd("default");
			if (!result)
			{
				this.GotoLabel(scriptPart["label_name"]);
				this.IncrementCounter();
			}
		});
		selectView.AddButton(Common.CONST.BUTTON_MAIN_GAMEOVER_END, () => {
			analytics.LogButton("button_main_gameover_end");
			this.GotoTitle();
		}, "sub_option");
		selectView.transform.SetParent(canvas_transform, false);
		selectView.Show(false);
	}
	
	private void HandleCommandApp(Dictionary<string, string> scriptPart)
	{
		string action = scriptPart["action"];
		if (action == "quit")
		{
			// The row still continues after the exit request.
			SingletonMonoBehaviour<GameManager>.Instance.ExitApp(); 
		}

		float doNext = float.Parse(scriptPart["doNext"]);
        if (doNext < 0)
        {
            doNext = 0;
        }
		this.CommandDone(doNext);
	}

	private void HandleCommandOpenLink(Dictionary<string, string> scriptPart)
	{
		// The id must be one of the APP_URLS keys. The timeline continues 1000 ms after opening
		// the link.
		string url = APP_URLS[scriptPart["id"]];
		SingletonMonoBehaviour<GameManager>.Instance.OpenURL(url);
		this.CommandDone(1000);
	}

	private void HandleCommandAd(Dictionary<string, string> scriptPart)
	{
		AdClient adClient = GameObject.Find("AdClient").GetComponent<AdClient>();
		float doNext = float.Parse(scriptPart["doNext"]);
		string type = scriptPart["type"];
		// A negative doNext becomes 1000 ms, so the ad row never stops for a tap.
		if (doNext < 0) {
			doNext = 1000;
		}
		if (type == "reward")
		{
			adClient.SetRewardValidCallback(() => {
				this.CommandDone(doNext);
			});
			adClient.SetRewardInvalidCallback(() => {
				this.GotoTitle();
			});
			// A valid reward continues the timeline and an invalid one returns to the title. When
			// the ad cannot be shown, the row continues at once.
			bool result = adClient.ShowRewardAd("default");
			if (!result)
			{
				this.CommandDone(doNext);
			}
		}
		else
		{
			Debug.LogError("unknown ad type: " + type);
			this.CommandDone(0);
		}
	}

	private void HandleCommandStore(Dictionary<string, string> scriptPart)
	{
		StoreClient storeClient = GameObject.Find("StoreClient").GetComponent<StoreClient>();
		string action = scriptPart["action"];
		string itemId = scriptPart["id"];
		// An empty item id skips the row.
		if (itemId == "")
		{
			Debug.Log("item id is empty.");
			this.CommandDone(0);
			return;
		}

		switch (action)
		{
			case "ask":
				//所持しているかクエリを送るだけ
				storeClient.IsOwnProduct(itemId);
				this.CommandDone(0);
				break;
			case "buy":
				//購入後のコールバックを登録して購入処理
				storeClient.SetAfterPurchaseCallback(itemId, () => {
					this.CommandDone(0);
				});
				storeClient.Purchase(itemId);
				break;
		}
	}

	public void GotoLabel(string label)
	{
		// "file:label" loads that timeline first and then resolves the label part. A load failure
		// returns to the title.
		if (label.Contains(":"))
		{
			if (!this.ImportTimeLineFromCSV(label.Split(':')[0]))
			{
				this.GotoTitle();
				return;
			}
			GotoLabel(label.Split(':')[1]);
			return;
		}

		if (label == "")
		{
			// An empty label restarts from row 0 and resets effects and flags.
			this.counter = 0;
			this.InitTimeline();
		}
		else if (!this.timeline.LabelMap.TryGetValue(label, out this.counter))
		{
            Debug.LogError("label is not found: " + label);
			this.GotoTitle();
			return;
		}
		// Sets counter to one before the target. The caller's IncrementCounter, from
		// ForwardTimeline, Start or a callback, lands it on the label row before CommandDone's
		// deferred forward runs. For example, an empty label goes 0, then -1, then back to 0.
		--this.counter;
		this.CommandDone(0);
	}
	
	private void GotoTitle(float waitTime = -1, string[] type = null)
	{
		// Effects and flags are reset before leaving, so they do not carry into the next run.
		this.InitTimeline();
		SingletonMonoBehaviour<GameManager>.Instance.LoadScene("Title", waitTime, type);
	}
	
	public void IncrementCounter()
	{
		++this.counter;
	}
	
	private void CommandDone(float duration = -1)
	{
		// A value of zero or more continues after that many milliseconds. The delay is always
		// deferred through Sleep, so the code that called CommandDone finishes first.
		if (duration >= 0)
		{
			this.Sleep(() => {
				this.waiting = false;
				this.ForwardTimeline();
			}, duration);
		}
		else
		{
			// A negative value shows the next indicator and waits. In auto-forward mode it starts
			// the 0.5 s gap, after which Update advances.
			this.waiting = false;
			this.indicator.Show();

			if (this.isAutoForward && this.coroutineWaitingAutoForward == null)
			{
				this.waitingAutoForward = true;
				this.coroutineWaitingAutoForward = StartCoroutine(this.WaitForAutoForward());
			}
		}
	}


	private IEnumerator WaitForAutoForward()
	{
		// After this gap, Update's next ForwardTimeline call can advance.
		yield return new WaitForSeconds(0.5f);

		this.waitingAutoForward = false;
	}
	
	/// <summary>
	/// コルーチンでSleepして後から処理する
	/// </summary>
	/// <param name="action">処理</param>
	/// <param name="waitTime">Wait time.</param>
	public void Sleep(System.Action action, float waitTime = 0, System.Func<bool> descrimination = null)
	{
		StartCoroutine(sleep(action, waitTime, descrimination));
	}

	/// <summary>
	/// waitTime is in milliseconds. A predicate is polled on each fixed update, at least once,
	/// until it returns true. With neither, the action runs after a single fixed update.
	/// </summary>
	private IEnumerator sleep(System.Action action, float waitTime, System.Func<bool> descrimination)
	{
		// 時間Sleep
		if(waitTime > 0) {
			yield return new WaitForSeconds(waitTime / 1000);
			action();
		} else if (descrimination != null) {
			do {
				yield return new WaitForFixedUpdate();
			} while (descrimination() == false);
			action();
		} else {
			yield return new WaitForFixedUpdate();
			action();
		}

	}

	public void OnPointerDown(PointerEventData data)
	{
		// Any press ends auto-forward and starts the long-press timer.
		this.isAutoForward = false;
		this.coroutineWaitLongPress = StartCoroutine(this.WaitLongPress());
	}

	public void OnPointerUp(PointerEventData data)
	{
		// Releasing before the one-second timer fires cancels it, so a short tap never turns on
		// auto-forward.
		if (this.coroutineWaitLongPress != null)
		{
			this.StopCoroutine(this.coroutineWaitLongPress);
			this.coroutineWaitLongPress = null;
		}
	}

	public void OnPointerClick(PointerEventData data)
	{
		// In auto-forward mode, a click skips the remaining 0.5 s gap and advances at once.
		if (this.isAutoForward)
		{
			if (this.coroutineWaitingAutoForward != null)
			{
				this.StopCoroutine(this.coroutineWaitingAutoForward);
				this.coroutineWaitingAutoForward = null;
			}
			this.waitingAutoForward = false;
		}

		this.ForwardTimeline();
	}

	private IEnumerator WaitLongPress()
	{
		// Holding for one second turns on auto-forward, which Update then drives.
		yield return new WaitForSeconds(1);

		this.isAutoForward = true;
	}

	/**
	 * 1回だけ初期化
	 */
	private void Awake()
	{
		// These lookups run once per object and are needed before Start builds the timeline.
		this.storageData = SingletonMonoBehaviour<StorageData>.Instance;
		this.indicator = this.transform.Find("NextIndicator").GetComponent<NextIndicator>();
		this.balloonView = this.transform.Find("BalloonView").GetComponent<BalloonView>();
		this.postProcessVolume = this.GetComponent<PostProcessVolume>();
	}

	/**
	 * 何度も初期化
	 */
	private void Start()
	{
		// isReady stays false until the handler map and timeline exist, so early taps are ignored.
		this.isReady = false;
		this.handleCommands = new Dictionary<string, CommandDelegate>
		{
			{"section", new CommandDelegate(this.HandleCommandSection)},
			{"scene", new CommandDelegate(this.HandleCommandScene)},
			{"post_effect", new CommandDelegate(this.HandleCommandPostEffect)},
			{"say_effect", new CommandDelegate(this.HandleCommandSayEffect)},
			{"say", new CommandDelegate(this.HandleCommandSay)},
			{"emotion", new CommandDelegate(this.HandleCommandEmotion)},
			{"image", new CommandDelegate(this.HandleCommandImage)},
			{"narration", new CommandDelegate(this.HandleCommandNarration)},
			{"message_tip", new CommandDelegate(this.HandleCommandMessageTip)},
			{"bgm", new CommandDelegate(this.HandleCommandBGM)},
			{"se", new CommandDelegate(this.HandleCommandSE)},
			{"select", new CommandDelegate(this.HandleCommandSelect)},
			{"label", new CommandDelegate(this.HandleCommandLabel)},
			{"goto", new CommandDelegate(this.HandleCommandGoto)},
			{"titlescreen", new CommandDelegate(this.HandleCommandTitleScreen)},
			{"main_menu", new CommandDelegate(this.HandleCommandMainMenu)},
			{"flag", new CommandDelegate(this.HandleCommandFlag)},
			{"camera_effect", new CommandDelegate(this.HandleCommandCameraEffect)},
			{"stage_effect", new CommandDelegate(this.HandleCommandStageEffect)},
			{"actor_effect", new CommandDelegate(this.HandleCommandActorEffect)},
			{"nothing", new CommandDelegate(this.HandleCommandNothing)},
			{"clear_timeline", new CommandDelegate(this.HandleCommandClearTimeline)},
			{"clear_person", new CommandDelegate(this.HandleCommandClearPerson)},
			{"chapter_title", new CommandDelegate(this.HandleCommandChapterTitle)},
			{"gameover", new CommandDelegate(this.HandleCommandGameover)},
			{"app", new CommandDelegate(this.HandleCommandApp)},
			{"open_link", new CommandDelegate(this.HandleCommandOpenLink)},
			{"ad", new CommandDelegate(this.HandleCommandAd)},
			{"store", new CommandDelegate(this.HandleCommandStore)}
		};

		this.InitTimeline();
		// The timeline starts empty. GotoLabel below loads the script named in the saved label.
		this.timeline = new Timeline(null, this);

		this.isReady = true;

        // Resumes from the last saved label. An empty label starts at row 0 of the empty timeline.
        string label_name = storageData.Get<string>("_last_label", "");
		this.GotoLabel(label_name);
		// Balances the decrement in GotoLabel, because this call does not come through
		// ForwardTimeline.
		this.IncrementCounter();
	}

	private void Update()
	{
		// In auto-forward mode, this runs every frame. The waiting and waitingAutoForward flags
		// limit how fast it advances.
		if (!this.isAutoForward)
		{
			return;
		}

		this.ForwardTimeline();
	}
}
