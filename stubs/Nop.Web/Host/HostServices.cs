// Stand-in of nopCommerce's service registration: every stand-in service, every settings class, the web framework.
using System.Reflection;
using FluentValidation.AspNetCore;
using Nop.Core.Configuration;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Nop.Services.Events;

namespace Nop.Web.Host;

public static class HostServices
{
    /// <summary>Registers, as scoped, each interface of the stand-in whose one implementing class stands beside it.</summary>
    public static void AddNopServices(IServiceCollection services, Assembly nopAssembly, Assembly pluginAssembly)
    {
        var classes = nopAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList();
        foreach (var contract in nopAssembly.GetTypes().Where(t => t.IsInterface && !t.IsGenericTypeDefinition && t.IsPublic))
        {
            if (contract == typeof(ISettings) || services.Any(d => d.ServiceType == contract))
                continue;
            var implementations = classes.Where(contract.IsAssignableFrom).ToList();
            if (implementations.Count == 1 && implementations[0].GetConstructors().Length > 0)
                services.AddScoped(contract, implementations[0]);
        }

        // event consumers (the plug-in's admin menu among them)
        foreach (var consumer in new[] { nopAssembly, pluginAssembly }.SelectMany(a => a.GetTypes())
                     .Where(t => t.IsClass && !t.IsAbstract)
                     .SelectMany(t => t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)), (t, i) => (t, i)))
            services.AddScoped(consumer.i, consumer.t);
    }

    /// <summary>Registers each settings class, loaded for all stores through the setting service.</summary>
    public static void AddSettings(IServiceCollection services)
    {
        foreach (var type in TypeFinder.FindClassesOfType<ISettings>())
            services.AddScoped(type, provider =>
            {
                var settingService = provider.GetRequiredService<ISettingService>();
                var method = settingService.GetType().GetMethods()
                    .First(m => m.Name == "LoadSettingAsync" && m.IsGenericMethodDefinition)
                    .MakeGenericMethod(type);
                var arguments = method.GetParameters().Select(p => p.ParameterType == typeof(int) ? 0 : p.DefaultValue).ToArray();
                var task = (Task)method.Invoke(settingService, arguments)!;
                task.GetAwaiter().GetResult();
                return task.GetType().GetProperty("Result")!.GetValue(task)!;
            });
    }

    /// <summary>Model validation through FluentValidation, as the admin area has it.</summary>
    public static void AddWebFramework(IServiceCollection services)
    {
        services.AddFluentValidationAutoValidation();
    }
}
