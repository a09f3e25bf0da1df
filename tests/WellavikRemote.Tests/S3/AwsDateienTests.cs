using Wellavik.Remote.S3;
using Wellavik.Remote.Tests.Hilfen;
using Wellavik.Remote.Tests.Motor;

namespace Wellavik.Remote.Tests.S3;

/// <summary>Zugang und Region aus ~/.aws und den Variablen AWS_*, in einem HOME auf Zeit.</summary>
[Collection("Umgebung")]
public sealed class AwsDateienTests
{
    [Fact]
    public void Zugang_und_Region_aus_Dateien_und_Variablen()
    {
        string home = Programm.TempOrdner();
        Directory.CreateDirectory(home + "/.aws");
        File.WriteAllText(home + "/.aws/credentials", """
            [default]
            aws_access_key_id = AK1
            aws_secret_access_key = G1
            # aws_access_key_id = falsch
            [zwei]
            aws_access_key_id=AK2
            aws_secret_access_key=G2
            """);
        File.WriteAllText(home + "/.aws/config", "[default]\nregion = eu-central-1\n[profile zwei]\nregion = eu-west-3\n");
        File.WriteAllText(home + "/andere", "[zwei]\naws_access_key_id = AK3\naws_secret_access_key = G3\n");
        (string, string?)[] leer = [.. new[] { "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY", "AWS_PROFILE", "AWS_REGION",
            "AWS_DEFAULT_REGION", "AWS_SHARED_CREDENTIALS_FILE", "AWS_CONFIG_FILE" }.Select(n => (n, (string?)null)), ("HOME", home)];
        using (new Umgebung(leer))
        {
            Assert.Equal(new S3Zugang("AK1", "G1"), AwsDateien.Zugang(null, null));
            Assert.Equal("eu-central-1", AwsDateien.Region(null, null));
            Assert.Equal(new S3Zugang("AK2", "G2"), AwsDateien.Zugang("zwei", null));
            Assert.Equal("eu-west-3", AwsDateien.Region("zwei", null));
            Assert.Equal(new S3Zugang("AK3", "G3"), AwsDateien.Zugang("zwei", home + "/andere"));
            Assert.Null(AwsDateien.Zugang("drei", null));
            Assert.Null(AwsDateien.Region(null, home + "/andere"));
            using (new Umgebung(("AWS_PROFILE", "zwei")))
                Assert.Equal(new S3Zugang("AK2", "G2"), AwsDateien.Zugang(null, null));
            using (new Umgebung(("AWS_ACCESS_KEY_ID", "AK4"), ("AWS_SECRET_ACCESS_KEY", "G4"), ("AWS_REGION", "ap-south-1")))
                Assert.Equal((new S3Zugang("AK4", "G4"), "ap-south-1"), (AwsDateien.Zugang(null, null), AwsDateien.Region(null, null)));
        }
        Directory.Delete(home, true);
    }
}
