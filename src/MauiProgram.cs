/*
 * Builds the MAUI host with App as the application and ApiClient registered as a singleton
 * service.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BriraRo.Mobile;

public static class MauiProgram
{
	public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
	{
		var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.Services.AddSingleton<Services.ApiClient>();
		return builder.Build();
	}
}
