/*
 * Holds one scene definition built from a parsed header row, logging an error when name, type or
 * background is empty. Name, background and post effect are exposed, and the post effect can be
 * replaced later.
 */
using System.Collections.Generic;
using UnityEngine;

using DateTime = System.DateTime;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;

public class TimelineScene {
	private string name;
	private string type;
	private string background;
	private string postEffect;

	/// <summary>
	/// The indexer throws if a key is absent, but rows from Timeline carry all four keys because
	/// missing columns are filled with empty strings.
	/// </summary>
	public TimelineScene(Dictionary<string, string> data) {
		this.name       = data["name"];
		this.type       = data["type"];
		this.background = data["background"];
		this.postEffect = data["post_effect"];
		if (this.name == "") {
			Debug.LogError("data is needed: name");
		}
		if (this.type == "") {
			Debug.LogError("data is needed: type");
		}
		if (this.background == "") {
			Debug.LogError("data is needed: background");
		}
	}
	public string Name       { get { return this.name;       } }
	public string Background { get { return this.background; } }
	public string PostEffect {
		get { return this.postEffect; }
		set { this.postEffect = value; }
	}
}
