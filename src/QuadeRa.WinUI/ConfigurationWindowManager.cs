/*
 * Keeps at most one configuration window open: Show creates it on the first call and otherwise
 * switches the existing window to the requested section and brings it forward.
 */
using QuadeRa.Application.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RenveDex;

public sealed class ConfigurationWindowManager
{
    private readonly IServiceScopeFactory _scopeFactory;
    private ConfigurationWindow? _window;

    public ConfigurationWindowManager(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public ConfigurationWindow Show(string? section = null)
    {
        if (_window is null)
        {
            _window = new ConfigurationWindow(_scopeFactory, section);
            // Clearing the field on close makes the next Show create a fresh window.
            _window.Closed += (_, _) => _window = null;
            _window.Activate();
            return _window;
        }

        _window.SelectSection(section);
        _window.Activate();
        return _window;
    }

    public bool HasOpenWindow => _window is not null;
}
