using HamCommandCenter.Modules;
using Xunit;

namespace HamCommandCenter.Tests;

public class ModuleManifestTests
{
	[Fact]
	public void Parse_accepts_a_valid_manifest_and_refuses_a_faulty_one()
	{
		var m = ModuleManifest.Parse("""{ "id": " My-Station ", "name": "My station", "ui": { "desk": "ui/desk.html" } }""");
		Assert.Equal("my-station", m.Id);
		Assert.Null(m.Problem());

		var bad = Assert.Throws<FormatException>(() => ModuleManifest.Parse("""{ "id": "x", "name": "X", "kind": "widget" }"""));
		Assert.Contains("kind must be desk or tool", bad.Message);
	}

	[Theory]
	[InlineData("ui/desk.html", true)]
	[InlineData("../other/desk.html", false)]
	[InlineData("/etc/passwd", false)]
	[InlineData("ui//desk.html", false)]
	[InlineData("c:desk.html", false)]
	public void IsSafePath_keeps_pages_inside_the_module_folder(string path, bool safe) =>
		Assert.Equal(safe, ModuleUi.IsSafePath(path));
}
