/*
 * Registers the HMI plugin's services with the Prism container. The four flow node types are added
 * as transient, the prompt service as a singleton with IFlowOperatorPrompt added through
 * AddSingletonAlias, and the prompt dialog view and view model under
 * FlowOperatorPromptService.DialogName.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Flow.HMI.Nodes;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Dialogs;

namespace Plugin.Flow.HMI;

[AutoRegister]
public class HmiModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();

        services.AddTransient<InputBoxNode>();
        services.AddTransient<MessageBoxNode>();
        services.AddTransient<TimerNode>();
        services.AddTransient<WaitConfirmNode>();
        // ConfigureManual adds to the same collection, so it must run before Populate hands that
        // collection to the container.
        ConfigureManual(services);

        ((IContainerExtension)containerRegistry).Populate(services);
        ConfigurePrism(containerRegistry);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<FlowOperatorPromptService>();
        services.AddSingletonAlias<IFlowOperatorPrompt, FlowOperatorPromptService>();
    }

    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterDialog<
            BravaniaMessageDialogView,
            FlowOperatorPromptDialogViewModel>(FlowOperatorPromptService.DialogName);
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
