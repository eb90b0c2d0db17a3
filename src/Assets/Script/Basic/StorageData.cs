/*
 * Keeps game flags as string key/value pairs in a singleton and evaluates small expressions
 * against them. Set and Get store and read the values; Get parses them into bool, int, float or
 * string. Evaluate resolves a quoted literal, an integer, a stored key, or a left-to-right
 * arithmetic chain. EvalString, IsMatchFlag and SetFlagsRaw are all built on Evaluate. Only keys
 * starting with "_" are written to PlayerPrefs by Save and read back by Load. Other keys last only
 * at runtime, and RemoveFlags discards them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using System;

[System.Serializable]
public class StorageData : SingletonMonoBehaviour<StorageData> {

    static readonly public string KEY = "storagedata";

    public int hoge;

    public int Hoge {
        get { return hoge; }
        set { hoge = value; }
    }

    private Dictionary<string, string> keyval;
    public Dictionary<string, string> Dict { get { return keyval; } }

    // for Save()/Load()
    // 多層DictはJsonUtilityでサポートされてないので、Serializeのために全日にしてKVペアで保持する
    [SerializeField]
    private List<string> _keyList;

    [SerializeField]
    private List<string> _valueList;

    /// Convert serialized key-value into Dictionary
    private void setFlags(){
        for(int i = 0; i < _keyList.Count; i++)
        {
            keyval.Add(_keyList[i], _valueList[i]);
        }
    }

    /// Remove variable key flags
    public void RemoveFlags()
    {
        // The keys are copied first because removing entries from a Dictionary while enumerating
        // it throws.
        var keys = new List<string>(keyval.Keys);
        foreach(var key in keys)
        {
            if(!key.StartsWith("_")){
                keyval.Remove(key);
            }
        }
    }

    /// <summary>
    /// Set runtime restorable flags
    /// </summary>
    /// <returns>The set.</returns>
    /// <param name="key">Key.</param>
    /// <param name="val">Value.</param>
    public StorageData Set(string key, object val) {
        // Removing and then adding overwrites any existing value. Every value is stored as its
        // ToString() text, so Set("_item_x", 1) stores "1".
        keyval.Remove(key);
        keyval.Add(key, val.ToString());
        return this;
    }

    /// <summary> evaluate strings like as: "abc%{v} + %{u}" </summary>
    /// <param name="str">String that contain Evaluatable elements.</param>
    /// <returns>Evaluated string.</returns>
    public string EvalString(string str)
    {
        string _str = str;
        // Each pass rewrites only the first %{...} and then matches the whole new string again. As
        // a result, an evaluated value that itself contains a placeholder is expanded on a later
        // pass. Example: "hp:%{'a'}" becomes "hp:a".
        var _evalRex = new Regex("(.*?)%{([^}]+)}(.*)", RegexOptions.Singleline);
        var _evalMatch = _evalRex.Match(_str);
        while(_evalMatch.Success)
        {
            _str = _evalMatch.Groups[1].Value + Evaluate(_evalMatch.Groups[2].Value) + _evalMatch.Groups[3].Value;
            _evalMatch = _evalRex.Match(_str);
        }
        return _str;
    }

    /// <summary>
    /// Integer-only operators; "/" truncates, so 7/2 gives 3.
    /// </summary>
    Dictionary<string, Func<int, int, int>> calcTable = new Dictionary<string, Func<int, int, int>>(){
        {"+", (l, r) => l + r},
        {"-", (l, r) => l - r},
        {"*", (l, r) => l * r},
        {"/", (l, r) => l / r},
    };
    /// <summary>
    /// Tries the interpretations in order, and the first one that succeeds wins: a 'quoted' literal
    /// without its quotes, an integer, a stored key, then arithmetic. Arithmetic runs strictly left
    /// to right with no precedence. For "3 + 4 * 2", the first match computes 7 from "3", "+" and
    /// "4". The remainder " * 2" is appended to give "7 * 2", which yields 14. Each operand is
    /// itself passed through Evaluate, so keys work as operands. If nothing applies, the result is
    /// "".
    /// </summary>
    string Evaluate(string val){
        object res = null;
        if(res == null && val.StartsWith("'") && val.EndsWith("'"))
        {
            int ridx = val.Length - 2; // ' ' が前後あるので、index 1 から長さ Length - 2文字分取る
            res = val.Substring(1, ridx);
        }
        int n;

        if(res == null && int.TryParse(val, out n)){
            res = n;
        }
        if(res == null && Get<string>(val) != null){
            res = Get<string>(val);
        }
        if(res == null) {
            int l, r;
            var rex = new Regex(@"(-?[^\s\+\-\*/]+)\s*([\+\-\*/])\s*([^\s\+\-\*/]+)(.*)");
            var match = rex.Match(val);
            while(match.Success){
                if(!int.TryParse(Evaluate(match.Groups[1].Value), out l)){
                    Debug.LogError("cannot parse: " + val);
                }
                if(!int.TryParse(Evaluate(match.Groups[3].Value), out r)){
                    Debug.LogError("cannot parse: " + val);
                }
                var op = match.Groups[2].Value;
                res = calcTable[op](l, r);
                match = rex.Match(res + match.Groups[4].Value); // 演算子＋残り部分が空じゃなければ続けて演算する
            }
        }

        if(res == null) {
            return "";
        }
        return res.ToString();
    }

    /// <summary>
    /// Two-character operators come first so that "&gt;=" is not split on "&gt;" before it is
    /// found.
    /// </summary>
    List<string> matchOperators = new List<string>(){
        "==",
        ">=",
        "<=",
        "!=",
        ">",
        "<",
    };
    Dictionary<string, Func<string, string, bool>> matchFunctions = new Dictionary<string, Func<string, string, bool>>(){
        {"==", (l, r) => l == r}, {"!=", (l, r) => l != r},
        {">=", (l, r) => {int lv, rv; return int.TryParse(l, out lv) && int.TryParse(r, out rv) ? lv >= rv : false;}},
        {"<=", (l, r) => {int lv, rv; return int.TryParse(l, out lv) && int.TryParse(r, out rv) ? lv <= rv : false;}},
        {">", (l, r) => {int lv, rv; return int.TryParse(l, out lv) && int.TryParse(r, out rv) ? lv > rv : false;}},
        {"<", (l, r) => {int lv, rv; return int.TryParse(l, out lv) && int.TryParse(r, out rv) ? lv < rv : false;}},
    };
    /// <summary>
    /// Splits on the first operator from the list that occurs and evaluates both sides. "==" and
    /// "!=" compare the resulting strings. The ordering operators return false unless both sides
    /// parse as integers. Example: "_score&gt;=10" with _score stored as "12" returns true. An
    /// expression with no operator returns false.
    /// </summary>
    public bool IsMatchFlag(string expr){
        foreach(var op in matchOperators){
            if(expr.Contains(op)){
                var both = expr.Split(new string[]{op}, StringSplitOptions.None);
                var l = Evaluate(both[0]);
                var r = Evaluate(both[1]);
                return matchFunctions[op](l, r);
            }
        }
        return false;
    }

    /// <summary>
    /// Get value as T with defaultValue if not contained.
    /// key must be non-null if status was Loaded
    /// </summary>
    /// <returns>The get.</returns>
    /// <param name="key">Key.</param>
    /// <param name="defaultValue">Default value.</param>
    /// <typeparam name="T">The type</typeparam>
    public T Get<T>(string key, T defaultValue = default(T)) {
        // A missing key, a parse failure or an unsupported T all leave val as defaultValue. With
        // string as T, a missing key therefore gives null unless a default is passed.
        object val = defaultValue;
        if (keyval != null && keyval.ContainsKey(key)) {
            try{
                switch (Type.GetTypeCode(typeof(T))) {
                    case TypeCode.Boolean:
                        val = bool.Parse(keyval[key]);
                        break;
                    case TypeCode.Int32:
                        val = int.Parse(keyval[key]);
                        break;
                    case TypeCode.Single:
                        val = float.Parse(keyval[key]);
                        break;
                    case TypeCode.String:
                        val = keyval[key];
                        break;
                    default:
                        Debug.LogError("type not available: " + Type.GetTypeCode(typeof(T)));
                        break;
                }
            }catch {
                Debug.LogFormat("key '{0}' has wrong format. using default value {1}", key, defaultValue);
                val = defaultValue;
            }
        }
        return (T)val;
    }

    /// <summary>
    /// Load flags stated in "__KEYS__" of PlayerPrefs.
    /// Only flags that have beginning-of-line underscore (_) are saved and loaded.
    /// Flags without underscore are kept only at runtime.
    /// </summary>
    /// <returns></returns>
    public StorageData Load() {
        // Without the "__KEYS__" index, a new instance is returned instead of this one, and
        // nothing is read.
        if (!PlayerPrefs.HasKey("__KEYS__")) {
            return new StorageData(); // 初期状態
        }

        // Keys already in memory keep their current values; only missing ones are filled from
        // PlayerPrefs.
        foreach (string key in PlayerPrefs.GetString("__KEYS__").Split(',')) {
            if (key == "") {
                continue;
            }
            if (!keyval.ContainsKey(key)) {
                keyval.Add(key, PlayerPrefs.GetString(key));
            }
        }
        return this;
    }

    /// Export flags into PlayerPrefs with "__KEYS__"
    public void Save() {
        SingletonMonoBehaviour<GameManager>.Instance.ShowSaving();
        // The array is sized for every key, so slots left over for non-underscore keys stay null.
        // string.Join writes those as empty entries, which Load skips.
        string[] keyList = new string[keyval.Count]; // 保存対象数個
        int nKeys = 0;
        foreach (var pair in keyval) {
            if (pair.Key == "" || !pair.Key.StartsWith("_")) { continue; }
            PlayerPrefs.SetString(pair.Key, pair.Value);
            keyList[nKeys] = pair.Key;
            ++nKeys;
        }
        PlayerPrefs.SetString("__KEYS__", string.Join(",", keyList));

        // The saving indicator shown above is hidden two seconds later by the coroutine.
        StartCoroutine(HideSavingCoroutine());
    }

    System.Collections.IEnumerator HideSavingCoroutine()
    {
        yield return new WaitForSeconds(2.0f);
        SingletonMonoBehaviour<GameManager>.Instance.HideSaving();
    }


    /// Set flag with raw string expression like as "key=val"
    public void SetFlagsRaw(string raw) {
        // Only the first '=' separates key from value. For "_count=_count+1", the value "_count+1"
        // is evaluated against the current _count before it is stored.
        if(raw.Split('=').Length > 1) 
        {
            var key = raw.Split(new char[]{'='}, 2)[0];
            var value = raw.Split(new char[]{'='}, 2)[1];
            var e = Evaluate(value);
            if(e != null)
            {
                Set(key, e);
            }
        }
    }

    /// Delete All of the flag data. For debug.
    public void DeleteAll() {
        // Clears every PlayerPrefs entry, not only the keys listed in "__KEYS__".
        PlayerPrefs.DeleteAll();
        keyval = new Dictionary<string, string>();
        _keyList = new List<string>();
        _valueList = new List<string>();
    }

    private StorageData() {
        keyval = new Dictionary<string, string>();
    }
}
