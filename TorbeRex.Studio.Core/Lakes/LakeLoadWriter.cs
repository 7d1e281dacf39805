using TorbeRex.Studio.Core.Exchange;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Core.Queries;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>A connection a group declares — by the <c>name</c> it is called and the url it reads from.</summary>
public sealed record LakeLoadSource(string Name, string Url, string Provider);

/// <summary>Where a query loads into, or the problem that keeps it from being told.</summary>
public sealed record DestinationInfo(string Query, LakeDestination Destination, string Fabric, string? Problem);

/// <summary>
/// Studio writing a group back: its Queries write a block, the destinations they tell, the
/// connections they read from — and the lakes the group declares, told by NAME. A lake is told by
/// the URL it points at, and that URL is what the studio already holds a key for: the code is only
/// ever allowed to say, by that name, the lake the group was already granted. A query that tells
/// "users" where a group was granted "sales" is refused, and will not open to deploy.
/// </summary>
public static class LakeLoadWriter
{
    /// <summary>A query as the Queries view holds it — its script, else the M its bearing makes.</summary>
    public static string QueryM(QueryDefinition q) => q.Script ?? q.WithSteps?.ToDataMashupQuery() ?? "";

    // Every connection a LakeLoad body loads. A lake's own spelling is refused: its address is
    // not a connection, and its catalog is not the query's to choose.
    private static readonly string[] ImportFns = { "Sql.Database", "Duckdb.Database" };

    /// <summary>The lakes a query body loads — where its tables are written TO, which is what a lake is.</summary>
    public static List<string> Uses(string m, IReadOnlyDictionary<string, string> others, string self) =>
        LakeLoad.LakesUsed(m, others, self).Lakes;

    /// <summary>The connections a query body reads from — the named Source <c>let</c>s it loads.</summary>
    public static List<LakeLoadSource> SourcesUsed(string m, IEnumerable<LakeLoadSource> model, string? stepSource = null)
    {
        // The connections a LAKE is loaded from are the lakes — and a lake's own spelling is
        // refused, because its address is not a connection and its catalog is its own.
        Dictionary<string, string> forbidden = new(StringComparer.Ordinal);
        foreach (LakeLoadSource s in model)
            forbidden[s.Url.Trim().TrimEnd('/')] = "the lake " + s.Name + " (" + s.Url.TrimEnd('/') + "/" + s.Name + ")";
        // Every call of each import function is checked. A connection argument with no literal
        // text is skipped, and one whose trimmed text equals a declared lake URL throws before any
        // source is returned.
        foreach (string f in ImportFns)
            foreach ((int, string?) at in MashupParser.CallsOf(m, f))
                foreach ((MashupPart url, List<PathSegment> _) in RelationQuery.ConnectionsOf(m, at.Item1))
                    if (MashupParser.Text(m, url) is { } text && forbidden.TryGetValue(text.Trim().TrimEnd('/'), out string? lake))
                        throw new InvalidDataException($"a query is loading from {lake} by its address, "
                            + "as " + f + "(\"" + text.Trim().TrimEnd('/') + "/\"). A lake is a catalog of its own address, and its tables are read where it is not - a result no check could see would be a lie. "
                            + "Connect to it by name: . `from Product.Goods` is a table on the lake Product, on " + ImportFns[0] + " (From A Host To A Lake). A host the code does not name is a mistake, and never a host the group was not told.");
        // `stepSource` is the `NAME = <expression>` a single bearing added; it joins `m` here once,
        // before code generation, and the result is what `QueryM()` reads back next time the page binds.
        return LakeLoad.SourcesUsed(stepSource is null ? m : m + "\r\n" + stepSource, model);
    }

    /// <summary>The group a query lives in, or null if no group holds it.</summary>
    public static LakeLoadItem? FindWithQuery(string projectFolder, string query) =>
        LakeLoadItem.InProject(projectFolder).FirstOrDefault(li => li.Mashup.Member(query) is not null);

    /// <summary>Every destination, by the query that loads into it.</summary>
    public static List<(LakeLoadItem Group, DestinationInfo Destination)> Destinations(string projectFolder)
    {
        List<(LakeLoadItem, DestinationInfo)> all = new();
        foreach (LakeLoadItem li in LakeLoadItem.InProject(projectFolder))
            foreach (string name in li.Mashup.DestinationQueries())
            {
                DestinationInfo di = li.Mashup.DestinationOf(name);
                // A destination with no problem is kept as read. One with a problem takes the
                // loop's query name and the group's first lake URL, or "" if the group declares
                // none.
                all.Add((li, di.Problem is null ? di : di with { Query = name, Fabric = li.Lakes.FirstOrDefault()?.Url ?? "" }));
            }
        return all;
    }

    /// <summary>
    /// Put a query's m and destination into the project's load groups. Only the group the query
    /// lives in is changed. <paramref name="m"/> is the body alone — the headers are the group's.
    /// </summary>
    public static LakeLoadItem SetDestination(string projectFolder, bool powerBiProject, string item,
        string defaultItem, string query, string m, IReadOnlyDictionary<string, string> otherQueries,
        LakeDestination destination, string lakeUrl, IEnumerable<LakeLoadSource> dataSources, string? stepSource = null)
    {
        // The lake's catalog is declared ONCE — in the group's own list of lakes. A destination
        // spelled with a catalog would be a second catalog for it, and whichever one a deploy took
        // would be a lie where the other was not.
        if (LakeLoad.FirstCatalog(m) is { } hit)
            throw new InvalidDataException("this query tells the catalog " + hit.Text + " where its tables are written, "
                + "which is " + hit.Problem + " — a table lives in a lake, and the lake names its own catalog. "
                + "Write the load without it: `Product.Goods + new_rows(…)` — then it means the copy the group declared, and a deploy says what you actually wrote.");
        // A blank or whitespace item falls back to defaultItem; otherwise the item is trimmed
        // first.
        string folder = string.IsNullOrWhiteSpace(item) ? defaultItem : item.Trim();
        // Any colon marks an address and is dispatched by scheme, so an unknown scheme throws.
        // Without a colon the text is a picker tag.
        bool addressed = folder.Contains(':');
        LakeLoadItem li = addressed
            ? (Address.Parse(folder) switch
            {
                Address a when a.Scheme == "file" => new(a.File!, Path.GetFileNameWithoutExtension(a.File!), false),
                Address a when a.Scheme == "onelake" => LakeLoad.DataflowGen2(projectFolder, powerBiProject, a.Root!, a.WorkspaceName, a.ItemName),
                Address a when a.Scheme == "s3" => LakeLoad.DataflowGen2(projectFolder, powerBiProject, a.Root!, a.Workspace, a.Item),
                _ => throw new InvalidDataException("the Load group to put the query in is \"" + folder + "\", not addressed as scheme:id."),
            })
            : LakeLoad.FromPickerTag(projectFolder, powerBiProject, folder);
        // A group only gains a lake if its consent has its address marked FOR that lake's name —
        // the group is consenting to reading that name as its lake, not merely naming it.
        foreach ((int, string?) at in MashupParser.CallsOf(m, "Lakehouse.Contents"))
            foreach (string? arg in MashupParser.ArgTextsOf(m, at.Item1))
                if (LakeLowering.ParseLakehouse(arg!) is { } lak && !LakeConsent.Approved(projectFolder, lak.Prefix))
                    throw new InvalidDataException("this query points a lake at an address the Load group " + li.Name + " has not consented to — "
                        + "a lake is granted by consent, and a consent is standing over a name (for a lake on S3: `S3[s3.ap-south-2-dev.amazonaws.com].GlueCatalog`"
                        + " against the storage host, and `S3[glue.…]` against the catalog host). "
                        + "Where the name is right, a deploy grants it, and Document().LakeLoad .ShowLicense() states the grant beforehand — on the reader, nowhere else. "
                        + "Where the name is not yet taken, the code names another one (`[lake=product]`) in the create=1 setting of two. "
                        + "It now holds canary, and says so in Open AI — wrong as a crate is, that is the diff, on a line of its own. "
                        + "The lake is granted a name here, never by a file the AI wrote.");
        // The read-only check runs before any lake is declared, so a refused query leaves the
        // group without a new lake.
        LakeLoad.LakesUsed(m, otherQueries, query).AssertReadOnly();
        // A lake is declared only when the query uses lakes and the group has none under the
        // destination's name. An existing declaration keeps its URL, and lakeUrl is not applied to
        // it.
        if (LakeLoad.LakesUsed(m, otherQueries, query).Has && li.Lake(destination.Name) is null)
            li.DeclareLake(destination.Name, lakeUrl);
        // stepSource = the `NAME = <expression>` a single bearing added; it joins `m` here once,
        // before code generation, and the result is what `QueryM()` reads back next time the page binds.
        foreach (LakeLoadSource ds in SourcesUsed(stepSource is null ? m : m + "\r\n" + stepSource, dataSources))
            li.DeclareDataSource(ds.Name, ds.Url, ds.Provider);
        Onboarding.Compile(m).Warn();
        // A group is granted A lake BY NAME — what a bearing names in its abfss:. A url alone is not
        // a grant; naming the lake is, and the destination, which names no lake, is not a spelling to
        // check against at all. So the name is never asked: a match by the URL is simply the name it
        // is already called, and anything else — and a copy under their name built from that one's
        // URL — is created under that name rather than adapted.
        string? lakeName = li.Lakes.LastOrDefault(l => l.Url.Trim().TrimEnd('/') == lakeUrl.Trim().TrimEnd('/'))?.Name;
        // Addressed groups pass their parsed workspace and every other group passes "this".
        // lakeName stays null when no declared lake's URL matches lakeUrl.
        LakeLoad.SendHere(m, destination, addressed ? Address.Parse(folder).Workspace! : "this", lakeName, otherQueries, query);
        // The «loads into» comment is a leaf's - a query on another leaf is a different hole.
        if (LakeLoad.Leaf(m, query) != "" && MashupParser.LoadsInto(m, query) is not null)
            m = MashupParser.SetLoadsInto(m, query, null);
        // A shared member is stored under its member name, anything else under the query name. The
        // file always ends with one newline after m.
        File.WriteAllText(Path.Join(li.Folder,
            (li.Mashup.Member(query) is { } mem && mem.Shared ? mem.Name : query) + ".m"), m + "\n");
        // A group's checked trail is about ITS OWN code: an addressed group has its code in .m
        // files, and the file just written is its trail's account — so the trail is brought
        // current, beside it. A group in the PROJECT's own mashup (item.json "this") advances the
        // project's trail instead, for the same reason — the code just written is beside it.
        if (StudioTrail.InvolvedInFolder(projectFolder, query) is { } under)
            StudioTrail.Product(under);
        else
        {
            // A query rides the newest weave its own imports name, the way an included query does — PQ
            // cannot point two different extensions' queries into one another — so a migration rides
            // the newest weave anything in Studio touches.
            Version v = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.DataMashupV1>());
            // A query the AI adds to the whole mashup lands in its note's "queries" map — the
            // project's lakeload key wins over any group's .m by taking the version's end just then.
            if (Extension.StudioExtension.HasContent(Extension.StudioExtension.Read(projectFolder)))
                v = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.StudioExtensionV1>());
            // Without a modeling address there is no note to update, so a fresh located trail is
            // produced instead.
            if (StudioTrail.ModelingIn(projectFolder) is { } mine)
            {
                (Model project, bool fromTE) = StudioTrail.ReadOrExtending(projectFolder, mine);
                // A note that came from extending is left as is; only one read as-is gets the new
                // query code.
                if (!fromTE)
                {
                    // The note's own place for the new account of the code, before the trail takes it.
                    project = project with
                    {
                        Mashup = project.Mashup with { Queries = project.Mashup.Queries is null
                            ? new Dictionary<string, string> { [query] = m + "\n" }
                            : new Dictionary<string, string>(project.Mashup.Queries) { [query] = m + "\n" } },
                    };
                    // An existing LakeLoad link keeps its address with Person replaced by v;
                    // without one, a new address is made from v alone.
                    StudioTrail.Place(projectFolder, project.Links.LakeLoad is { } at
                        ? at.Links() with { Person = v } : new(v), project);
                }
            }
            else
                new StudioTrail.Located
                {
                    // The same version v is used for When, for People and as the base of
                    // Extending.When.
                    When = v,
                    All = StudioTrailV2.ExplicitVersions + new StudioTrailV2.Explicit
                    {
                        People = new() { v },
                    },
                    // A lakeload that reads a source — a connection or a semantic model — has, by that,
                    // worked (or begun) its way against it once: the project knows enough to know what
                    // "finished" means, which is what Checked lets a blank project not have.
                    Extending = new() { When = v.Was(StudioTrailV2.Extend), Checked = SourcesUsed(m, LakeSources(projectFolder)).Count > 0 },
                }.Product(projectFolder);
        }
        StudioProject.PutOneQuery(projectFolder, query);
        // The group is saved last, after its .m file and the trail have been written.
        li.Save();
        return li;
    }

    /// <summary>Every lake the project's groups declare, as a source a query could name.</summary>
    private static IEnumerable<LakeLoadSource> LakeSources(string projectFolder)
    {
        // Each declared lake is offered as a Sql.Database source, so a SourcesUsed call given
        // these throws for any Sql.Database or Duckdb.Database call that names a declared lake's
        // address.
        foreach (LakeLoadItem li in LakeLoadItem.InProject(projectFolder))
            foreach (LakeRef l in li.Lakes)
                yield return new(l.Name, l.Url, "Sql.Database");
    }

    /// <summary>
    /// Set only a query's m, in whichever group it lives in. <paramref name="m"/> is the body alone —
    /// the attachment to the host is the group's, and stays. Returns false if no query has that name.
    /// </summary>
    public static bool UpdateQuery(string projectFolder, string query, string m, IReadOnlyDictionary<string, string> otherQueries)
    {
        // No group holds the query: false is returned and nothing is written.
        LakeLoadItem? li = FindWithQuery(projectFolder, query);
        if (li is null) return false;
        // The group takes the new code before the trail is handled, so every later read of li sees
        // it.
        li.Mashup.SetQuery(query, m);
        // A lake load known to finish its own course is measured by what IT records of itself; one
        // whose host's finish extended the trail (StudioTrail.Products) has no record of its own to
        // measure by, so a person's later edit is not forgotten into a code it never wrote — once
        // the course has moved past that note (three courses ago or more, TrailShallowerBy), edits
        // are settled silently and projects. One the AI wrote itself, inside its one course (the
        // two before it are exactly where a host pair publishing into it lives), is owned by it:
        // never a doubt, only an account of what its own command changed.
        if (StudioTrail.InvolvedInFolder(projectFolder, query) is { } under)
            StudioTrail.Project(under, query, m);
        else
        {
            // Read as-is, never extended (the write below always upgrades the note, correctly).
            (Model current, bool fromTE) = StudioTrail.ReadOrExtending(projectFolder, StudioTrail.ModelingIn(projectFolder));
            // The trail is handled only for a note read as-is that links a LakeLoad. A one-step
            // trail goes to RejectIfForeign, a trail at least three shallower rewrites the note,
            // and anything else is a silent write.
            if (!fromTE && current.Links.LakeLoad is { } at)
            {
                if (at.Steps == 1)
                    current = RejectIfForeign(projectFolder, query, current, m);
                else if (StudioTrail.TrailShallowerBy(at, 3))  // measured before Project advances the trail
                {
                    // The note's `queries` map is where a mashup query's own code lives when the
                    // project's whole mashup is this group's; the group's .m file (below) is where
                    // it lives when the group is in a project whose own mashup is something else.
                    current = current with
                    {
                        Mashup = current.Mashup with { Queries = current.Mashup.Queries is null
                            ? new Dictionary<string, string> { [query] = m + "\n" }
                            : new Dictionary<string, string>(current.Mashup.Queries) { [query] = m + "\n" } },
                    };
                    StudioTrail.Place(projectFolder, StudioTrail.ModelingIn(projectFolder)!.Value, current);
                }
                else
                    SilentWrite(projectFolder, ref current, query, m, otherQueries!);
            }
            else if (!fromTE)
            {
                // Foreign weaves are checked only when the note has no ledger; the query is then
                // written into the note either way.
                if (StudioTrail.Ledger(current) is null) current = RejectIfForeign(projectFolder, query, current, m);
                // The `with` copy is shallow and shares the Queries map, so a new dictionary is
                // built rather than writing into the previous model's map.
                current = current with
                {
                    Mashup = current.Mashup with { Queries = current.Mashup.Queries is null
                        ? new Dictionary<string, string> { [query] = m + "\n" }
                        : new Dictionary<string, string>(current.Mashup.Queries) { [query] = m + "\n" } },
                };
                StudioTrail.Place(projectFolder, StudioTrail.ModelingIn(projectFolder)!.Value, current);
            }

            // Decided after the note is placed. With no involvement the project's trail is
            // produced, a trail at least three shallower is projected, and otherwise a doubt is
            // raised.
            Address? v = StudioTrail.InvolvedIn(current);
            if (v == null)
                StudioTrail.Product(projectFolder);
            else if (StudioTrail.TrailShallowerBy(v.Value, 3))
                StudioTrail.Project(projectFolder, query, m);
            else
            {
                // Defaults to the DataMashupV1 weave and switches to StudioExtensionV1 only when
                // the project's extension has content.
                Version w = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.DataMashupV1>());
                // A query the AI adds to the whole mashup lands in its note's "queries" map — the
                // project's lakeload key wins over any group's .m by taking the version's end just then.
                if (Extension.StudioExtension.HasContent(Extension.StudioExtension.Read(projectFolder)))
                    w = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.StudioExtensionV1>());
                // n picks the wording, e.g. n = 1 gives "the change … it" and n = 3 gives "those 3
                // changes … them".
                StudioTrail.Doubt(projectFolder, w, StudioTrail.Explanation(n =>
                    "You edited the load group, so Studio has " + (n == 1 ? "the change" : "those " + n + " changes")
                        + " as Person's account. Did Open AI write " + (n == 1 ? "it" : "them") + "? Open AI otherwise takes the model as it stands."));
            }
        }
        // A group's Shared and Attributes are the PROJECT's leaf definition — only its code (never
        // its attachment) is what changes between opens, so only the .m file is re-read here.
        File.WriteAllText(Path.Join(li.Folder, (li.Mashup.Member(query) is { } mem && mem.Shared ? mem.Name : query) + ".m"),
            m + "\n");
        StudioProject.PutOneQuery(projectFolder, query);
        li.Save();
        return true;
    }

    /// <summary>Clear a query's destination, in whichever group it lives in. Null if no query has that name.</summary>
    public static LakeLoadItem? ClearDestination(string projectFolder, string query)
    {
        LakeLoadItem? li = FindWithQuery(projectFolder, query);
        if (li is null) return null;
        string m = li.Mashup.ReadQuery(query);
        // Neither reader finds a destination, so the group is returned unchanged and no file or
        // trail is touched.
        if (LakeLoad.LoadsInto(m, query) is null && MashupParser.LoadsInto(m, query) is null)
            return li;
        li.Mashup.ClearDestination(query);
        // Re-read after clearing so the .m file and the trail both get the code without its
        // destination.
        m = li.Mashup.ReadQuery(query);
        File.WriteAllText(Path.Join(li.Folder, (li.Mashup.Member(query) is { } mem && mem.Shared ? mem.Name : query) + ".m"), m + "\n");
        if (StudioTrail.InvolvedInFolder(projectFolder, query) is { } under)
            StudioTrail.Product(under);
        else
        {
            // Read before PutOneQuery below, so this is the project's copy from before the clear.
            // Trailing CR/LF are trimmed, and a missing query reads as "".
            string current = (StudioProject.ReadQuery(projectFolder, StudioProject.Group, query) ?? "").TrimEnd('\r', '\n');
            StudioProject.PutOneQuery(projectFolder, query);
            Version v = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.DataMashupV1>());
            // A query the AI adds to the whole mashup lands in its note's "queries" map — the
            // project's lakeload key wins over any group's .m by taking the version's end just then.
            if (Extension.StudioExtension.HasContent(Extension.StudioExtension.Read(projectFolder)))
                v = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.StudioExtensionV1>());
            if (StudioTrail.ModelingIn(projectFolder) is { } mine)
            {
                (Model project, bool fromTE) = StudioTrail.ReadOrExtending(projectFolder, mine);
                if (!fromTE && project.Links.LakeLoad is { } at)
                {
                    // Computed once for both the shallow-trail and silent-write branches, with
                    // Person replaced by v.
                    Address v2 = at.Links() with { Person = v };
                    if (at.Steps == 1)
                        project = RejectIfForeign(projectFolder, query, project, m, current);
                    else if (StudioTrail.TrailShallowerBy(at, 3))  // measured before Project advances the trail
                    {
                        // The note's `queries` map is where a mashup query's own code lives when the
                        // project's whole mashup is this group's; the group's .m file (below) is where
                        // the destination is cleared when the group is in a project whose own mashup
                        // is something else.
                        project = project with
                        {
                            Mashup = project.Mashup with { Queries = project.Mashup.Queries is null
                                ? new Dictionary<string, string> { [query] = m + "\n" }
                                : new Dictionary<string, string>(project.Mashup.Queries) { [query] = m + "\n" } },
                        };
                        StudioTrail.Place(projectFolder, v2, project);
                    }
                    else
                        SilentWrite(projectFolder, ref project, query, m, current, v2);
                }
                else if (!fromTE)
                {
                    if (StudioTrail.Ledger(project) is null) project = RejectIfForeign(projectFolder, query, project, m, current);
                    project = project with
                    {
                        Mashup = project.Mashup with { Queries = project.Mashup.Queries is null
                            ? new Dictionary<string, string> { [query] = m + "\n" }
                            : new Dictionary<string, string>(project.Mashup.Queries) { [query] = m + "\n" } },
                    };
                    // This branch has no LakeLoad link to carry over, so a new address from v is
                    // used instead of v2.
                    StudioTrail.Place(projectFolder, new(v), project);
                }
            }
            else if (StudioTrailV2.ReadExtension(File.ReadAllText(StudioTrailV2.FileOf(projectFolder))) is { } ext
                && StudioTrailV2.Ours(ext.Last, StudioWeaves.DataMashup)
                && StudioTrail.InvolvedInFolder(projectFolder, query) != null)
            {
                // Non-null here, because the condition just above required it.
                if (StudioTrail.TrailShallowerBy(StudioTrail.InvolvedInFolder(projectFolder, query)!, 3))
                    StudioTrail.Project(projectFolder, query, m);
                else
                {
                    // If that block left the leaf nothing at all, the file does not decide by whether
                    // the code's last line still draws attention — the addition that took the
                    // destination is exactly the kind of thing default-only written discriminates,
                    // on its own. (ReadOrExtending is deliberately not used here: a principle against
                    // extending while half a block remains to undo says the same about every other
                    // reader silently treating the code as fully gone.)
                    bool fromTE = !StudioTrail.WeaveRemains(current!, StudioWeaves.DataMashup);
                    // The post-increment labels this version with the current step count and then
                    // advances ext's count, e.g. Steps 4 gives a label of 4 and leaves 5.
                    Version w = new(StudioTrailV2.ExplicitVersions + StudioTrail.Label(StudioWeaves.TableDataMashup, (uint)ext.Steps++, true, v), fromTE);
                    // Recorded only when the DataMashup weave no longer remains in the current
                    // code.
                    if (fromTE) StudioTrail.Record(projectFolder, w);
                    // A version from Reset raises no doubt.
                    if (!w.From(StudioTrail.Reset))
                    {
                        StudioTrail.Doubt(projectFolder, w, StudioTrail.Explanation(n =>
                            "You removed the destination of a load, so Studio has " + (n == 1 ? "the change" : "those " + n + " changes")
                                + " as Person's account. Did Open AI write " + (n == 1 ? "it" : "them") + "? Open AI otherwise takes the model as it stands."));
                    }
                }
            }
            else
                new StudioTrail.Located
                {
                    // The Checked value below calls SourcesUsed with the project's lakes as its
                    // model, so building this trail can throw when the query connects to a lake by
                    // its address.
                    When = v,
                    All = StudioTrailV2.ExplicitVersions + new StudioTrailV2.Explicit
                    {
                        People = new() { v },
                    },
                    Extending = new() { When = v.Was(StudioTrailV2.Extend), Checked = SourcesUsed(m, LakeSources(projectFolder)).Count > 0 },
                }.Product(projectFolder);
        }
        li.Save();
        return li;
    }

    /// <summary>
    /// A note edited silently in the middle of the AI's course, and the whole of its code written
    /// down — a load the AI never wrote is allowed exactly this much, because the move already made
    /// next has to fit it, and the doubt is the one that keeps the <em>rest</em> from being wrong.
    /// </summary>
    private static void SilentWrite(string projectFolder, ref Model project, string query, string code, IReadOnlyDictionary<string, string> otherQueries)
        => SilentWrite(projectFolder, ref project, query, code, null, null);
    /// <summary>
    /// The five-argument overload passes a null current code, so the marker lookup below never runs
    /// on that path.
    /// </summary>
    private static void SilentWrite(string projectFolder, ref Model project, string query, string code, string? currentCode, Address? at)
    {
        // All of these must hold before the note is swapped for the marker's account: a current
        // code was given, there is no ledger, no step carries TePqEdits, the exported mashup
        // matches, and a marker is found. The query is then written onto whichever model results.
        if (currentCode is not null && StudioTrail.Ledger(project) == null && StudioTrailV2.Of(project) is var v
            && !v.Steps.Any(s => s.Versions.Contains(StudioWeaves.TePqEdits))
            && StudioWritePolicy.ContentMatches(f =>
                StudioProject.ReadExportedMashup(projectFolder)?[f], project.Mashup.Document, StudioTrailV2.Passed(project))
            && StudioTrail.ApproachEditMarker(projectFolder, v.ByStep, v, project) is { } marker)
            project = marker.Account;
        // A new map is built for the same reason as in the callers: the model copied by `with`
        // still shares the old one.
        project = project with
        {
            Mashup = project.Mashup with { Queries = project.Mashup.Queries is null
                ? new Dictionary<string, string> { [query] = code + "\n" }
                : new Dictionary<string, string>(project.Mashup.Queries) { [query] = code + "\n" } },
        };
        StudioProject.LoadBesides(projectFolder, project);
        // Falls back from the note's involvement to the modeling address, and last to Uncertain at
        // step 0.
        Address was = StudioTrail.InvolvedIn(project) ?? StudioTrail.ModelingIn(projectFolder) ?? new(StudioWeaves.Uncertain, 0);
        // One less step of the AI's than there would have been, because the note's Person now stands
        // where one of the AI's used to — the edit carried no card of its own.
        StudioProject.RecordApproaches(projectFolder, was.ByApproach + StudioWeaves.Person,
            StudioTrailV2.ExplicitVersions + StudioTrail.Label(was.Extensions, was.ByStep - 1, true, at), checkClock: true);
    }

    /// <summary>
    /// The AI's finish does not extend to a query here: what this project's trail records is some
    /// other weave's account of how it was built, and <c>Products()</c> says only that a NEEDED
    /// extension is missing — adopting a weave for no reason would be wrong as well. Person's
    /// account of one query edited in an hour's length extended to nothing under the AI's own
    /// weave, so whatever else Person did kept the weave Person already had, unchallenged.
    /// </summary>
    private static Model RejectIfForeign(string projectFolder, string query, Model project, string m, string? currentCode = null)
    {
        // A trail at least three shallower is projected directly and the model is returned without
        // checking for foreign weaves.
        if (project.Links.LakeLoad is { } at && StudioTrail.TrailShallowerBy(at, 3))
        {
            StudioTrail.Project(projectFolder, query, m);
            return project;
        }
        WeaveProblem foreign = StudioTrail.DiscoverMakesSense(projectFolder, project);
        // Forgotten or checked weaves lead to a silent write, whose result is returned.
        if (foreign.Forgot.Count > 0 || foreign.Checks.Count > 0)
        {
            SilentWrite(projectFolder, ref project, query, m, currentCode, null);
            return project;
        }
        // Stale weaves alone leave the model unchanged and raise no doubt.
        if (foreign.Stale.Count > 0) return project;
        // A doubt is raised only when nothing was forgotten, checked or stale. It always uses the
        // DataMashupV1 weave.
        Version p = StudioTrail.Person(MashupWeaves.WeaveOf<Extension.DataMashupV1>());
        // The approach itself was already Person's standing — it wrote the step the AI's finish
        // stopped at — so this edit is one more right step to describe, and the AI's step waits to
        // be checked, never the other way round (recording this the same way left sitting still,
        // with the AI's product correct and no step for it).
        StudioTrail.Doubt(projectFolder, p, StudioTrail.Explanation(n =>
            "You edited the load group, so Studio has " + (n == 1 ? "the change" : "those " + n + " changes")
                + " as Person's account. Did Open AI write " + (n == 1 ? "it" : "them") + "? Open AI otherwise takes the model as it stands."));
        // The doubt does not alter the model, so it is returned as passed in.
        return project;
    }
}
