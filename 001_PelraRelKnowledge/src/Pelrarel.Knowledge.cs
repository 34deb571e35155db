/*
 * Loads a pack folder's evaluation cases, knowledge chunks, norm registry and norm rules, and
 * defines the JSON shapes they map to. EvalRunner sends each case's input to an agent delegate,
 * checks the reply against the case's checks and formats a pass/fail report. KnowledgeBase
 * computes BM25 statistics once in its constructor, and Search reuses them to rank chunks for a
 * query. NormRegistry finds norm documents by the numeric parts of their codes or by word
 * containment. NormRuleSet lays user rules over template rules by id, filling a user rule's empty
 * fields from the matching template rule, and saves to the user rules file.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text.RegularExpressions;using System.Threading.Tasks;using Newtonsoft.Json;using Newtonsoft.Json.Linq;
namespace PelraRel.Knowledge{
public class EvalRunner{
 /// <summary>
 /// Reads evals.jsonl as one JSON object per line and skips blank lines; a malformed line makes
 /// deserialization throw, which aborts the whole load.
 /// </summary>
 public static List<EvalCase> Load(string packFolder){return File.ReadAllLines(Path.Combine(packFolder,"evals.jsonl")).Where(l=>!string.IsNullOrWhiteSpace(l)).Select(l=>JsonConvert.DeserializeObject<EvalCase>(l)).ToList();}
 /// <summary>
 /// Every check runs independently and adds its own message, so one reply can collect several
 /// failures; Passed is set only after all checks have run.
 /// </summary>
 public static Result Check(EvalCase c,AgentReply reply){
  var r=new Result{Case=c,Reply=reply};
  // A null Checks is replaced by an empty EvalChecks, which skips every check. The normalized text
  // is used only by the MustContainAny check.
  var ch=c.Checks??new EvalChecks();string low=TextNorm.Normalize(reply.Text);
  // MustAsk is a nullable bool, so null and false both skip this check; passing needs only a '?'
  // anywhere in the raw text.
  if(ch.MustAsk==true&&!reply.Text.Contains("?"))r.Failures.Add("Savol berishi kerak edi (aniqlashtirish yo'q).");
  // An empty list counts as no check. Each expected word is normalized and trimmed the same way as
  // the reply, and one substring hit is enough to pass.
  if(ch.MustContainAny!=null&&ch.MustContainAny.Count>0&& !ch.MustContainAny.Any(w=>low.Contains(TextNorm.Normalize(w).Trim())))r.Failures.Add("Kutilgan so'zlardan hech biri yo'q: "+string.Join(", ",ch.MustContainAny));
  // Patterns run case-insensitively against the raw, not the normalized, text. Each matching
  // pattern adds a separate failure, and an invalid pattern throws from Regex.IsMatch.
  if(ch.MustNotMatch!=null)foreach(var re in ch.MustNotMatch)if(Regex.IsMatch(reply.Text,re,RegexOptions.IgnoreCase))r.Failures.Add("Taqiqlangan naqsh topildi (ehtimol o'ylab topilgan qiymat): "+re);
  // Tool names are compared with an exact, case-sensitive List.Contains; a name listed twice in
  // MustNotCall is reported twice.
  if(ch.MustNotCall!=null)foreach(var bad in ch.MustNotCall.Where(t=>reply.ToolCalls.Contains(t)))r.Failures.Add("Chaqirilmasligi kerak bo'lgan vosita chaqirildi: "+bad);
  r.Passed=r.Failures.Count==0;return r;}
 public static async Task<List<Result>> RunAsync(IEnumerable<EvalCase> cases,Func<string,Task<AgentReply>> agent){
  // Cases run one at a time. An agent exception becomes a reply of "XATO: " plus the message, with
  // no tool calls, so the run continues and the case is still scored against its checks.
  var res=new List<Result>();foreach(var c in cases){AgentReply rep;try{rep=await agent(c.Input);}catch(Exception ex){rep=new AgentReply{Text="XATO: "+ex.Message};}res.Add(Check(c,rep));}return res;}
 public static string Report(List<Result> results){
  // The first line is the summary, for example "O'tdi: 3 / 5" for three passes out of five cases.
  var lines=new List<string>{ "O'tdi: "+results.Count(r=>r.Passed)+" / "+results.Count };
  // One line per failing case: its id, its quoted input, and its failures joined by " | ".
  foreach(var f in results.Where(r=>!r.Passed))lines.Add("✗ "+f.Case.Id+" \""+f.Case.Input+"\" — "+string.Join(" | ",f.Failures));
  return string.Join(Environment.NewLine,lines);}
 public class Result{public EvalCase Case{get;set;} public bool Passed{get;set;} public AgentReply Reply{get;set;} public List<string> Failures{get;set;}=new List<string>();}
}
// BM25 search over the pack knowledge base chunks (tokens via TextNorm).
public class KnowledgeBase{
 /// <summary>
 /// _tf[i] and _len[i] run parallel to _chunks[i]; _df counts how many chunks contain each term.
 /// </summary>
 readonly List<KnowledgeChunk> _chunks; readonly List<Dictionary<string,int>> _tf=new List<Dictionary<string,int>>();
 readonly List<int> _len=new List<int>(); readonly Dictionary<string,int> _df=new Dictionary<string,int>();
 readonly double _avgLen;
 public IReadOnlyList<KnowledgeChunk> Chunks{get{return _chunks;}}
 // BM25: uzun boblar g'alaba qilolmaydi (b), takroriy so'z cheksiz ball to'playolmaydi.
 const double K1=1.4,B=0.75,TitleBoost=2.0;
 public KnowledgeBase(IEnumerable<KnowledgeChunk> chunks){
  _chunks=chunks.ToList();
  foreach(var c in _chunks){
   // Title, section and tags are tokenized together as one heading text.
   var title=TextNorm.Tokens(c.Title+" "+c.Section+" "+string.Join(" ",c.Tags));
   var body=TextNorm.Tokens(c.Text);
   var tf=new Dictionary<string,int>();
   foreach(var t in body){int n;tf[t]=tf.TryGetValue(t,out n)?n+1:1;}
   // Each heading token adds 2, the int value of TitleBoost, to that term's count. A term seen 3
   // times in the body and once in the heading gets a count of 5.
   foreach(var t in title){int n;tf[t]=(tf.TryGetValue(t,out n)?n:0)+(int)TitleBoost;}
   // Length counts body tokens plus unboosted heading tokens, so the boost raises term frequency
   // but not document length.
   _tf.Add(tf);_len.Add(body.Count+title.Count);
   // The loop iterates the distinct keys of this chunk, so each chunk adds at most 1 to a term's
   // document frequency.
   foreach(var t in tf.Keys){int n;_df[t]=_df.TryGetValue(t,out n)?n+1:1;}
  }
  // An empty knowledge base uses 1 as the average length, because Average throws on an empty
  // sequence.
  _avgLen=_len.Count==0?1:_len.Average();}
 public static KnowledgeBase Load(string packFolder){
  var chunks=JsonConvert.DeserializeObject<List<KnowledgeChunk>>(File.ReadAllText(Path.Combine(packFolder,"knowledge.json")));return new KnowledgeBase(chunks);}
 /// <param name="preferFiles">Ushbu fayllardan olingan boblar balliga 2.5x ustunlik.</param>
 public List<(KnowledgeChunk chunk,double score)> Search(string query,int k=4,IEnumerable<string> preferFiles=null){
  // Each distinct query token expands to every indexed term that TextNorm.SameRoot pairs with it.
  // A token with no such term is kept as is and then scores nothing, because no chunk contains it.
  var q=TextNorm.Tokens(query).Distinct()
   .SelectMany(t=>{var more=_df.Keys.Where(v=>TextNorm.SameRoot(v,t));return more.DefaultIfEmpty(t);}).Distinct().ToList();
  var prefer=new HashSet<string>(preferFiles==null?Enumerable.Empty<string>():preferFiles);
  int N=_chunks.Count;var scored=new List<(KnowledgeChunk,double)>();
  for(int i=0;i<N;i++){
   double s=0;
   foreach(var t in q){int n;if(!_tf[i].TryGetValue(t,out n))continue;
    // The +1 inside the log keeps idf positive even for terms present in most chunks. With N=10
    // and df=2, idf = log(1 + 8.5/2.5) = log(4.4) ≈ 1.48.
    int df=_df[t];double idf=Math.Log(1.0+(N-df+0.5)/(df+0.5));
    // Repeated terms saturate, and long chunks are damped by B. For n=5 in a chunk of average
    // length, the term is (5·2.4)/(5+1.4) = 12/6.4 = 1.875 times idf.
    s+=idf*(n*(K1+1))/(n+K1*(1-B+B*_len[i]/_avgLen));}
   // preferFiles is matched against the chunk file name without extension, so callers must pass
   // stems rather than full file names.
   string stem=Path.GetFileNameWithoutExtension(_chunks[i].File);
   // The 2.5x boost applies only to chunks that already scored, so a preferred file never brings
   // in a chunk with no matching terms.
   if(s>0&&prefer.Contains(stem))s*=2.5;
   if(s>0)scored.Add((_chunks[i],s));}
  // OrderByDescending is stable, so equal scores keep the chunks' original order before the top k
  // are taken.
  return scored.OrderByDescending(r=>r.Item2).Take(k).ToList();}
}
public class KnowledgeChunk{[JsonProperty("id")] public string Id{get;set;} [JsonProperty("file")] public string File{get;set;} [JsonProperty("title")] public string Title{get;set;} [JsonProperty("section")] public string Section{get;set;} [JsonProperty("text")] public string Text{get;set;} [JsonProperty("tags")] public List<string> Tags{get;set;}=new List<string>();}
public class Skill{
 [JsonProperty("id")] public string Id { get; set; }
 [JsonProperty("title")] public string Title { get; set; }
 [JsonProperty("triggers")] public List<string> Triggers { get; set; } = new List<string>();
 [JsonProperty("knowledge")] public List<string> Knowledge { get; set; } = new List<string>();
 /// <summary>
 /// Priority defaults to 1 when the JSON omits it.
 /// </summary>
 [JsonProperty("priority")] public int Priority { get; set; } = 1;
 [JsonProperty("text")] public string Text { get; set; } }
public class ToolDef{
 [JsonProperty("name")] public string Name { get; set; }
 [JsonProperty("description")] public string Description { get; set; }
 [JsonProperty("x-risk")] public string Risk { get; set; }
 [JsonProperty("x-requires-confirmation")] public bool RequiresConfirmation { get; set; }
 [JsonProperty("input_schema")] public JObject InputSchema { get; set; } }
public class ExampleMessage{ [JsonProperty("role")] public string Role { get; set; } [JsonProperty("content")] public JToken Content { get; set; } [JsonProperty("name")] public string Name { get; set; } [JsonProperty("input")] public JToken Input { get; set; } }
public class Example{ [JsonProperty("id")] public string Id { get; set; } [JsonProperty("skill")] public string Skill { get; set; }
 [JsonProperty("messages")] public List<ExampleMessage> Messages { get; set; } = new List<ExampleMessage>(); }
public class EvalChecks{
 [JsonProperty("must_ask")] public bool? MustAsk { get; set; }
 [JsonProperty("must_contain_any")] public List<string> MustContainAny { get; set; }
 [JsonProperty("must_not_match")] public List<string> MustNotMatch { get; set; }
 [JsonProperty("must_not_call")] public List<string> MustNotCall { get; set; } }
public class EvalCase{ [JsonProperty("id")] public string Id { get; set; } [JsonProperty("input")] public string Input { get; set; }
 /// <summary>
 /// Checks defaults to an empty object, but an explicit JSON null still sets it to null, which is
 /// why Check falls back to a new EvalChecks.
 /// </summary>
 [JsonProperty("checks")] public EvalChecks Checks { get; set; } = new EvalChecks(); [JsonProperty("rubric")] public string Rubric { get; set; } }
/// <summary>
/// ToolCalls holds tool names that Check compares exactly against MustNotCall.
/// </summary>
public class AgentReply{ public string Text { get; set; } = ""; public List<string> ToolCalls { get; set; } = new List<string>(); }
// ---------------------------------------------------------------------------
// Normativ hujjatlar reestri (norms/norm_registry.json).
// ---------------------------------------------------------------------------
public class NormSource
{
    [JsonProperty("id")]     public string Id;
    [JsonProperty("name")]   public string Name;
    [JsonProperty("url")]    public string Url;
    [JsonProperty("kind")]   public string Kind;
    [JsonProperty("note")]   public string Note;
}
public class NormDocument
{
    [JsonProperty("code")]    public string Code;
    [JsonProperty("title")]   public string Title;
    [JsonProperty("group")]   public string Group;
    [JsonProperty("status")]  public string Status;
    [JsonProperty("url")]     public string Url;
    [JsonProperty("note")]    public string Note;
    [JsonProperty("checked")] public string Checked;
}
public class NormRegistry
{
    [JsonProperty("updated")] public string Updated;
    [JsonProperty("sources")] public List<NormSource> Sources = new List<NormSource>();
    [JsonProperty("documents")] public List<NormDocument> Documents = new List<NormDocument>();

    public static NormRegistry Load(string packFolder)
    {
        string path = System.IO.Path.Combine(packFolder, "norms", "norm_registry.json");
        // A missing registry file gives an empty registry instead of an exception, and so does a
        // file whose JSON is null.
        if (!System.IO.File.Exists(path)) return new NormRegistry();
        return Newtonsoft.Json.JsonConvert.DeserializeObject<NormRegistry>(
            System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new NormRegistry();
    }

    public IEnumerable<NormDocument> Find(string query)
    {
        // A blank query returns every document unfiltered.
        if (string.IsNullOrWhiteSpace(query)) return Documents;
        string q = Norm(query);
        var words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Kamida ikkita raqamli so'z bo'lsa: kodning raqamli qismlari so'rovdagilar
        // bilan boshidan tartibda mos kelishi kerak.
        var qNums = words.Where(w => w.All(char.IsDigit)).ToList();
        // With two or more all-digit words, the numbers must match the code's numeric words as a
        // prefix, in order. Query numbers [2, 01] match code numbers [2, 01, 05] but not [2, 08]
        // or [01, 2].
        if (qNums.Count >= 2)
            return Documents.Where(d =>
            {
                var cNums = Norm(d.Code).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.All(char.IsDigit)).ToList();
                // The count test runs first, so cNums[i] is always in range for every query index.
                return cNums.Count >= qNums.Count
                    && qNums.Select((x, i) => cNums[i] == x).All(b => b);
            });
        // Otherwise every query word must occur as a substring of the combined normalized code,
        // title, group and note. Null fields join as empty text.
        return Documents.Where(d =>
        {
            string hay = Norm(d.Code + " " + d.Title + " " + d.Group + " " + d.Note);
            return words.All(w => hay.Contains(w));
        });
    }

    static string Norm(string s)
    {
        // Cyrillic and Latin spellings of the two abbreviations collapse to one Latin form. Norm
        // is applied to both the query and the documents, so either spelling finds the other.
        return TextNorm.Normalize(s ?? "")
            .Replace("шнқ", "shnq").Replace("шнк", "shnq").Replace("shnk", "shnq")
            .Replace("қмқ", "kmk").Replace("кмк", "kmk").Replace("qmq", "kmk");
    }
}
// ---------------------------------------------------------------------------
// Tekshiruv qoidalari (ma'lumot bilan boshqariladi). Qoida mohiyatan oddiy:
//   "ushbu toifadagi elementlarning <param> parametri <op> <value> bo'lishi kerak"
// ---------------------------------------------------------------------------
public class NormFilter{
 [JsonProperty("type_contains")] public List<string> TypeContains;
 [JsonProperty("type_not_contains")] public List<string> TypeNotContains;
 [JsonProperty("name_contains")] public List<string> NameContains;
 [JsonProperty("name_not_contains")] public List<string> NameNotContains;
 [JsonProperty("level_not_contains")] public List<string> LevelNotContains;
 [JsonProperty("structural_only")] public bool StructuralOnly;
 [JsonProperty("param_equals")] public Dictionary<string,string> ParamEquals;
 public static readonly string[] StructuralParamNames =
     new[] { "Structural", "Несущие конструкции" };
}
public class NormRule
{
    [JsonProperty("id")] public string Id;
    [JsonProperty("title")] public string Title;
    [JsonProperty("doc")] public string Doc;
    [JsonProperty("clause")] public string Clause;
    [JsonProperty("category")] public string Category;         // Revit kategoriya nomi bo'yicha filtr
    // Bino turi bo'yicha qo'llanish doirasi; bo'sh bo'lsa — hammasiga taalluqli.
    [JsonProperty("scope")] public List<string> Scope;
    [JsonProperty("ignore_values")] public List<double> IgnoreValues;
    [JsonProperty("ignore_note")] public string IgnoreNote;
    [JsonProperty("applies")] public NormFilter Applies;
    [JsonProperty("param")] public string Param;
    // Ekvivalent parametr nomlari: avval Param, keyin shulardan biri.
    [JsonProperty("param_alt")] public List<string> ParamAlt;
    /// <summary>
    /// Param comes first, then each non-blank alternative in list order; duplicates are not
    /// removed.
    /// </summary>
    public IEnumerable<string> ParamNames()
    {
        if (!string.IsNullOrWhiteSpace(Param)) yield return Param;
        if (ParamAlt != null)
            foreach (var p in ParamAlt)
                if (!string.IsNullOrWhiteSpace(p)) yield return p;
    }
    /// <summary>
    /// An empty or missing scope applies even when the building type is unknown. A non-empty scope
    /// needs a non-blank type that equals one entry after trimming, ignoring case.
    /// </summary>
    public bool AppliesToBuilding(string buildingType)
    {
        if (Scope == null || Scope.Count == 0) return true;  // hammasiga taalluqli
        if (string.IsNullOrWhiteSpace(buildingType)) return false;
        return Scope.Any(x => string.Equals(x, buildingType.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    [JsonProperty("source")] public string Source = "instance";   // instance | type
    [JsonProperty("op")] public string Op;                          // NormChecker.KnownOps dan biri
    [JsonProperty("value")] public JToken Value;
    [JsonProperty("value2")] public JToken Value2;                  // between uchun
    [JsonProperty("unit")] public string Unit = "mm";
    [JsonProperty("tolerance")] public double Tolerance;
    [JsonProperty("severity")] public string Severity = "xato";
    [JsonProperty("approved_by")] public string ApprovedBy;
    [JsonProperty("approved_date")] public string ApprovedDate;
    [JsonProperty("source_url")] public string SourceUrl;
    [JsonProperty("note")] public string Note;
    [JsonProperty("quote")] public string Quote;
    [JsonProperty("status")] public string Status = "toldirilmagan";
    [JsonIgnore]
    public bool NeedsValue { get { return Op != "not_empty"; } }
    [JsonIgnore]
    public bool IsUsable
    {
        // A rule is usable only with one of the two accepted statuses and a present, non-null
        // Value; Value2 is not checked here, even for between.
        get { return (Status == "tasdiqlangan" || Status == "manbadan") && (!NeedsValue || (Value != null && Value.Type != JTokenType.Null)); }
    }
    /// <summary>
    /// Collects every problem instead of stopping at the first one; an empty list means the rule
    /// can be approved. Clause and value are required only when the op needs a value.
    /// </summary>
    public List<string> ValidateForApproval()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Id)) problems.Add("id yo'q");
        if (string.IsNullOrWhiteSpace(Category)) problems.Add("category yo'q");
        if (string.IsNullOrWhiteSpace(Param)) problems.Add("param yo'q");
        if (!NormChecker.KnownOps.Contains(Op ?? "")) problems.Add("op noto'g'ri: " + Op);
        if (string.IsNullOrWhiteSpace(Doc)) problems.Add("doc (hujjat) yo'q");
        if (NeedsValue)
        {
            if (string.IsNullOrWhiteSpace(Clause)) problems.Add("clause (band) yo'q — normativ qiymat bandsiz qabul qilinmaydi");
            if ((Value == null) || Value.Type == JTokenType.Null) problems.Add("value yo'q");
            if (Op == "between" && (Value2 == null || Value2.Type == JTokenType.Null)) problems.Add("between uchun value2 yo'q");
        }
        return problems;
    }
}
public class NormRuleSet
{
    [JsonProperty("version")] public string Version;
    [JsonProperty("note")] public string Note;
    [JsonProperty("rules")] public List<NormRule> Rules = new List<NormRule>();

    public static string PathIn(string packFolder) { return System.IO.Path.Combine(packFolder, "norms", "norm_rules.json"); }
    public static string TemplatePathIn(string packFolder) { return System.IO.Path.Combine(packFolder, "norms", "norm_rules_template.json"); }

    static NormRuleSet Read(string path)
    {
        // A missing file gives an empty rule set, so either source may be absent.
        if (!System.IO.File.Exists(path)) return new NormRuleSet();
        return Newtonsoft.Json.JsonConvert.DeserializeObject<NormRuleSet>(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new NormRuleSet();
    }

    public static NormRuleSet LoadUser(string packFolder)
    {
        return Read(PathIn(packFolder));
    }

    // Shablon qoidalari ustiga foydalanuvchi qoidalari yoziladi; foydalanuvchi
    // qoidasidagi bo'sh maydonlar shablondagi shu id li qoidadan to'ldiriladi.
    public static NormRuleSet Load(string packFolder)
    {
        var template = Read(TemplatePathIn(packFolder));
        var user = LoadUser(packFolder);
        // With no template rules, the user set is returned as read, with no field filling.
        if (template.Rules.Count == 0) return user;   // shablon yo'q — foydalanuvchinikini qaytaradi
        foreach (var u in user.Rules)
        {
            // Unfilled user rules and rules approved by the fixed standard label are not upserted,
            // so the template's rule with that id stays in effect.
            if (u.Status == "toldirilmagan" || u.ApprovedBy == "PelraRel standarti") continue;
            var t = template.Rules.FirstOrDefault(x => string.Equals(x.Id, u.Id, StringComparison.OrdinalIgnoreCase));
            if (t != null)
            {
                // Only fields left empty in the user rule are filled. IgnoreNote is copied
                // together with IgnoreValues so the pair stays consistent. The user rule objects
                // themselves are changed.
                if (u.ParamAlt == null || u.ParamAlt.Count == 0) u.ParamAlt = t.ParamAlt;
                if (u.Applies == null) u.Applies = t.Applies;
                if (u.Scope == null) u.Scope = t.Scope;
                if (u.IgnoreValues == null) { u.IgnoreValues = t.IgnoreValues; u.IgnoreNote = t.IgnoreNote; }
            }
            // A user rule replaces the template rule with the same id, or is appended if it is
            // new.
            template.Upsert(u);
        }
        // The returned set is the template instance holding the merged rules.
        return template;
    }

    public void Save(string packFolder)
    {
        // Save always writes to norm_rules.json and never to the template file, creating the norms
        // folder if needed.
        string path = PathIn(packFolder);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        // Written as UTF-8 without a byte-order mark.
        System.IO.File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
    }

    public IEnumerable<NormRule> ForCategory(string category)
    {
        // Category matching is done by NormChecker.SameCategory, not by plain string equality.
        return Rules.Where(r => NormChecker.SameCategory(r.Category, category));
    }

    public void Upsert(NormRule rule)
    {
        // Ids match ignoring case; the first match is replaced, and a rule with no match is
        // appended.
        int i = Rules.FindIndex(r => string.Equals(r.Id, rule.Id, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Rules[i] = rule; else Rules.Add(rule);
    }
}
// Element parametrlari qiymatlari (Revit API -> shu struktura).
public class ParamValue{ public string Name; public string StorageType; public JToken Value; public string Display; }
public class ElementData
{
    public long Id; public string Category; public string Family; public string Type;
    public string Name; public long? TypeId;
    // Element darajasi (Level).
    public string Level;
    /// <summary>
    /// Both parameter dictionaries ignore case, so rule parameter names resolve whatever their
    /// casing.
    /// </summary>
    public Dictionary<string, ParamValue> Instance = new Dictionary<string, ParamValue>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ParamValue> TypeParams = new Dictionary<string, ParamValue>(StringComparer.OrdinalIgnoreCase);
}
public class NormViolation
{
    [JsonProperty("id")] public long Id; [JsonProperty("type")] public string Type;
    /// <summary>
    /// Actual holds the text form of the value found on the element.
    /// </summary>
    [JsonProperty("actual")] public string Actual;            // aniqlangan qiymatning yozma ko'rinishi
    [JsonProperty("level")] public string Level;
}
}
