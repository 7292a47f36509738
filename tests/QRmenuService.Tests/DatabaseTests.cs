/*
 * Checks over HTTP that the database-test and store-name routes return the expected texts from
 * seeded data.
 */
namespace QRmenuService.Tests;

public class DatabaseTests(ServiceFixture f)
{
    [Fact]
    public async Task DatabaseCheck_GivesDatabaseAndStoreName()
    {
        Assert.Equal("连接成功：Obsaren", await f.Http.GetStringAsync("/api/db/test"));
        Assert.Equal("Restaurante Demo", await f.Http.GetStringAsync("/api/db/store-name"));
    }
}
