// Stand-in of the plug-in's licence server: it refuses every request, so no serial number is ever
// accepted and no trial is extended.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Licence;

public static class LicenceStandIn
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Run(async context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                accepted = false,
                message = $"The licence server refused the request ({context.Request.Path.Value?.Trim('/')}): not accepted."
            });
        });
        return app;
    }
}
