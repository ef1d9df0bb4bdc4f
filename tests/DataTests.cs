/*
 * Unit tests for the Data helpers over one JSON object parsed into a static dictionary. They check
 * number parsing and fallbacks, tolerance of values with other shapes, the latest-job lookup, and
 * Api.PathKind's extension sorting.
 */
using System.Collections.Generic;
using WelveBex;
using Xunit;

public class DataTests
{
    static readonly Dictionary<string, object> Json = Data.D(Data.Json.DeserializeObject("{\"n\":\"2.5\",\"i\":3,\"bad\":\"x\",\"flag\":true,\"off\":false,\"list\":[{\"id\":\"a\"},7],\"text\":\"abc\"}"));

    [Fact]
    public void NumParsesNumbersAndFallsBack()
    {
        Assert.Equal(2.5, Data.Num(Json, "n"));
        Assert.Equal(3, Data.Num(Json, "i"));
        // "x" is not a number, so the given fallback of 9 is returned.
        Assert.Equal(9, Data.Num(Json, "bad", 9));
    }

    [Fact]
    public void ItemsAndGetTolerateOtherShapes()
    {
        var items = Data.Items(Data.Get(Json, "list"));
        Assert.Equal(2, items.Count);
        Assert.Equal("a", Data.Text(items[0], "id"));
        // A list element that is not an object becomes an empty dictionary, so the list keeps its
        // count.
        Assert.Empty(items[1]);
        Assert.Empty(Data.Items(Data.Get(Json, "text")));
        Assert.Equal("fallback", Data.Get(Json, "missing", "fallback"));
        Assert.Equal("", Data.Text("not a dictionary", "id"));
    }

    [Fact]
    public void LatestJobFindsTheNodesLastJob()
    {
        var jobs = new object[] { Data.Obj("id", "j1", "nodeId", "n1"), Data.Obj("id", "j2", "nodeId", "n2"), Data.Obj("id", "j3", "nodeId", "n1") };
        Assert.Equal("j3", Data.Text(Data.LatestJob(Data.Obj("id", "n1"), jobs), "id"));
        Assert.Null(Data.LatestJob(Data.Obj("id", "n3"), jobs));
        Assert.Null(Data.LatestJob(null, jobs));
    }

    [Theory]
    [InlineData(@"C:\素材\face.JPG", "image")]
    [InlineData("clip.webm", "video")]
    [InlineData("notes.txt", "file")]
    public void PathKindSortsFilesByExtension(string file, string kind) => Assert.Equal(kind, Api.PathKind(file));
}
