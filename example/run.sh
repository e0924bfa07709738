#!/bin/bash
# Makes a small Subversion repository with one project and a second commit whose message starts
# with "ok", checks out its first revision, records the project in the release database and runs
# the example on the second revision.
set -e
cd "$(dirname "$0")/.."
bash stubs/hosts.sh
dotnet build example/Example.csproj -nologo -v q
export MONO_IOMAP=all LANG=zh_CN.UTF-8 DOTNET_CLI_UI_LANGUAGE=zh-Hans PATH="/tmp/svnlib-hosts/bin:$PATH"
demo=$(mktemp -d /tmp/svnlib-demo.XXXXXX)
svnadmin create "$demo/repo"
svn checkout -q "file://$demo/repo" "$demo/import"
printf '<Project Sdk="Microsoft.NET.Sdk">\n  <PropertyGroup><TargetFramework>net%s.0</TargetFramework></PropertyGroup>\n</Project>\n' \
  "$(dotnet --version | cut -d. -f1)" > "$demo/import/Demo.csproj"
echo 'public class Greeter { }' > "$demo/import/Greeter.cs"
mkdir "$demo/import/js" && echo 'var version = 1;' > "$demo/import/js/site.js"
svn add -q "$demo/import/"*
svn commit -q --username zhang -m 'init' "$demo/import"
echo 'public class Greeter { public string Hello() { return "ni hao"; } }' > "$demo/import/Greeter.cs"
echo 'var version = 2;' > "$demo/import/js/site.js"
svn commit -q --username zhang -m 'ok greeting' "$demo/import"
svn checkout -q -r 1 "file://$demo/repo" "$demo/wc"
cat > "$demo/seed.cs" <<CS
using System.Data.SqlClient;
var conn = new SqlConnection("Data Source=127.0.0.1,1433;User ID=sa;Password=release");
conn.Open();
foreach (var sql in new[] {
    "UPDATE dbo.ProjectConfig SET SysStatus=0 WHERE Name=@Name",
    "UPDATE dbo.ProjectRelease SET SysStatus=0 WHERE ReleaseName=@Name",
    "INSERT INTO dbo.ProjectConfig(Name,RepositoryUrl,RepositoryPath,LocalPath,NetCore,SysStatus) VALUES (@Name,@Url,'/',@Wc,1,1)",
    "INSERT INTO dbo.ProjectRelease(CsprojPath,ReleaseName,ReleaseType,ServicePort,LocalTest,StartRunDLL,SysStatus) VALUES (@Csproj,@Name,0,0,@LocalTest,'Demo.dll',1)",
    "DELETE FROM dbo.UserInfo WHERE SVNName=@Author",
    "INSERT INTO dbo.UserInfo(SVNName,RealName) VALUES (@Author,@RealName)" }) {
  var command = new SqlCommand(sql, conn);
  command.Parameters.AddWithValue("@Name", "Demo");
  command.Parameters.AddWithValue("@Url", "file://$demo/repo");
  command.Parameters.AddWithValue("@Wc", "$demo/wc");
  command.Parameters.AddWithValue("@Csproj", "$demo/wc/Demo.csproj");
  command.Parameters.AddWithValue("@LocalTest", "$demo/LocalTest");
  command.Parameters.AddWithValue("@Author", "zhang");
  command.Parameters.AddWithValue("@RealName", "张三");
  command.ExecuteNonQuery();
}
CS
csharp -r:System.Data "$demo/seed.cs"
mono example/bin/Debug/net48/Example.exe 2
echo "release in $demo/LocalTest:"; ls -R "$demo/LocalTest"
