/*
 * Opens model artifacts either from an AES-GCM-encrypted zip held in memory or from a directory on
 * disk, and builds predictors from them. Both sources share IArtifacts, whose Read and Paths back
 * the Text and Json helpers. ArtifactModel loads a root's feature list, metadata, forest text,
 * category vocabularies, optional calibration and optional labels through those helpers. It then
 * encodes a named-value row into a feature vector for Predict or Classify. An ArtifactBundle keeps
 * its decrypted bytes alive until Dispose, so models must finish loading before the bundle is
 * disposed.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralrolia.Hud;

public sealed class ArtifactBundle:IDisposable,IArtifacts
{
    public JsonObject Release{get;private init;}=new();
    public DateTimeOffset? ExpiresAt{get;internal set;}
    readonly byte[]plaintext;readonly MemoryStream stream;readonly ZipArchive zip;
    /// <summary>
    /// The archive reads the plaintext array through a read-only stream. If zip parsing fails, the
    /// stream is disposed and the decrypted bytes are zeroed before rethrowing, so a failed open
    /// keeps no plaintext.
    /// </summary>
    ArtifactBundle(byte[]plaintext){this.plaintext=plaintext;stream=new(plaintext,false);try{zip=new(stream,ZipArchiveMode.Read,true);}catch{stream.Dispose();CryptographicOperations.ZeroMemory(plaintext);throw;}}
    public static ArtifactBundle Open(ReadOnlySpan<byte>encrypted,JsonObject release,ReadOnlySpan<byte>key)
    {
        // The last 16 bytes are the GCM tag, so at least one ciphertext byte must precede it. For
        // example, 1040 input bytes give 1024 plaintext bytes.
        if(encrypted.Length<=16)throw new InvalidDataException("Bundle is too small.");
        // The nonce under "encryption.nonce" takes precedence over the top-level "bundleNonce".
        var nonce=Convert.FromBase64String((string?)release["encryption"]?["nonce"]??(string?)release["bundleNonce"]??throw new InvalidDataException("Bundle nonce missing."));
        var plain=new byte[encrypted.Length-16];
        // Decrypt throws when the tag does not match, and the catch then zeroes the partial
        // output. The release is deep-cloned so that later caller edits do not reach Release.
        try{using var gcm=new AesGcm(key,16);gcm.Decrypt(nonce,encrypted[..^16],encrypted[^16..],plain);return new(plain){Release=(JsonObject)release.DeepClone()};}
        catch{CryptographicOperations.ZeroMemory(plain);throw;}
    }
    public string[]Entries=>zip.Entries.Select(e=>e.FullName).ToArray();
    public IReadOnlyList<string>Paths=>Entries;
    public byte[]Read(string path,long maxBytes=128L<<20)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\m\x.json" looks up
        // "m/x.json".
        var e=zip.GetEntry(path.Replace('\\','/').TrimStart('/'))??throw new FileNotFoundException("Artifact not present.",path);
        if(e.Length>maxBytes)throw new InvalidDataException("Artifact exceeds size limit.");
        // The declared Length can differ from what decompression yields, so bytes are also counted
        // while streaming. The default cap of 128L<<20 is 134217728 bytes.
        using var s=e.Open();using var b=new MemoryStream();var buffer=new byte[81920];for(int n;(n=s.Read(buffer))>0;){if(b.Length+n>maxBytes)throw new InvalidDataException("Artifact exceeds size limit.");b.Write(buffer,0,n);}return b.ToArray();
    }
    /// <summary>
    /// The archive and stream close before the backing array is zeroed.
    /// </summary>
    public void Dispose(){zip.Dispose();stream.Dispose();CryptographicOperations.ZeroMemory(plaintext);}
}

public sealed class ArtifactModel
{
    public IReadOnlyList<string>Features{get;}
    public IReadOnlyList<string>Labels{get;}
    public int SelectedIteration{get;}
    readonly LightGbmForest forest;readonly IsotonicCalibration?calibration;readonly Dictionary<string,string[]>categories=[];
    public ArtifactModel(IArtifacts artifacts,string root,bool horizon=false)
    {
        root=root.TrimEnd('/');
        Features=artifacts.Json(root+"/features.json")["features"]!.AsArray().Select(v=>v!.GetValue<string>()).ToArray();
        var meta=artifacts.Json(root+"/meta.json");
        SelectedIteration=meta["selected_iteration"]?.GetValue<int>()??0;
        // When the top-level iteration is missing or not positive, a horizon model falls back to
        // training_config.selection.selected_iteration, and to -1 if that is absent too.
        if(SelectedIteration<=0&horizon)SelectedIteration=meta["training_config"]?["selection"]?["selected_iteration"]?.GetValue<int>()??-1;
        forest=new(Encoding.UTF8.GetString(artifacts.Read(root+"/model.lgb.txt",512L<<20)));if(forest.FeatureCount!=Features.Count)throw new InvalidDataException("Model feature schema mismatch.");
        if(horizon)
        {
            // Both weapon fields share one vocabulary, so equal strings encode to equal indices.
            var vocab=artifacts.Json(root+"/encoders/weapon_bucket_vocab.json");categories["weapon_bucket"]=Vocabulary(vocab);categories["enemy_weapon_bucket"]=Vocabulary(vocab);
            calibration=new(artifacts.Read(root+"/calib.pkl"));
        }
        else foreach(var item in artifacts.Json(root+"/encoders/categorical_vocab.json").AsObject())categories[item.Key]=Vocabulary(item.Value);
        Labels=artifacts.Paths.Contains(root+"/label_vocab.json")?ReadLabels(artifacts.Json(root+"/label_vocab.json")):[];
        // A label file is optional, but when present it must have one label per forest class.
        if(Labels.Count>0&&Labels.Count!=forest.ClassCount)throw new InvalidDataException("Model label schema mismatch.");
    }
    static string[] ReadLabels(JsonNode node)=>(node as JsonArray??node["labels"]!.AsArray()).Select(v=>v!.GetValue<string>()).ToArray();
    /// <summary>
    /// Accepts either object keys or an array of strings, then appends "unknown" and removes
    /// duplicates by first occurrence. For example, [a,unknown,b] stays [a,unknown,b], so "unknown"
    /// sits at index 1.
    /// </summary>
    static string[] Vocabulary(JsonNode?node)=>(node is JsonObject o?o.Select(v=>v.Key):node!.AsArray().Select(v=>v!.GetValue<string>())).Append("unknown").Distinct().ToArray();
    public double[]Encode(IReadOnlyDictionary<string,object?>row)
    {
        var values=new double[Features.Count];
        for(int i=0;i<values.Length;i++)
        {
            var key=Features[i];var raw=row.GetValueOrDefault(key);
            // A categorical value encodes as its vocabulary index, and null falls back to
            // "unknown". With [ak,awp,unknown], "m4" is unseen and maps to 2.
            if(categories.TryGetValue(key,out var cats)){int j=Array.IndexOf(cats,Convert.ToString(raw,CultureInfo.InvariantCulture)??"unknown");values[i]=j>=0?j:Array.IndexOf(cats,"unknown");}
            else if(raw is bool b)values[i]=b?1:0;else values[i]=double.TryParse(Convert.ToString(raw,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out var d)?d:0;
        }
        return values;
    }
    public double[]Predict(IReadOnlyDictionary<string,object?>row)
    {
        var result=forest.Predict(Encode(row),SelectedIteration);
        // Calibration rewrites only the first output value.
        if(calibration is not null)result[0]=calibration.Transform(result[0]);
        return result;
    }
    public ModelClassification Classify(IReadOnlyDictionary<string,object?>row)
    {
        if(Labels.Count==0)throw new InvalidOperationException("Model has no classification labels.");
        var probabilities=Predict(row);
        // On ties, the first label with the highest probability wins.
        int index=Array.IndexOf(probabilities,probabilities.Max());
        return new(Labels[index],probabilities[index],Labels.Zip(probabilities).ToDictionary(v=>v.First,v=>v.Second));
    }
}
public sealed record ModelClassification(string Label,double Confidence,IReadOnlyDictionary<string,double>Probabilities);

public static class ArtifactExtensions
{
    public static string Text(this IArtifacts source,string path)=>Encoding.UTF8.GetString(source.Read(path));
    public static JsonNode Json(this IArtifacts source,string path)=>JsonNode.Parse(source.Read(path))??throw new InvalidDataException("Empty artifact JSON: "+path);
}
public sealed class DirectoryArtifacts:IArtifacts
{
    readonly string root;
    public DirectoryArtifacts(string directory)=>root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    public IReadOnlyList<string>Paths=>Directory.GetFiles(root,"*",SearchOption.AllDirectories).Select(p=>Path.GetRelativePath(root,p).Replace('\\','/')).ToArray();
    public byte[]Read(string path,long maxBytes=128L<<20)
    {
        var full=Path.GetFullPath(Path.Combine(root,path));
        // The resolved full path must keep the root prefix, compared ignoring case, which rejects
        // ".." segments that climb above the directory.
        if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Artifact path escapes root.");
        if(new FileInfo(full).Length>maxBytes)throw new InvalidDataException("Artifact exceeds size limit.");
        return File.ReadAllBytes(full);
    }
}
public sealed record CinematicOptions(bool Warmup=false,bool Freezetime=false,bool Objective=false,bool Execute=false);
