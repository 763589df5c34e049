/*
 * Routes an export run to a dossier-creation service or a child-document service, chosen by the
 * export type held in the settings profile. The progress reporter, process id and cancellation
 * token given to the constructor are stored and handed to a new service on each Execute call.
 */
using System;
using System.Threading;
using CEActDossierManager.Services;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;

namespace CEActDossierManager;

public class Exporter: IActivity, IDisposable
{
    protected IProgress<ProgressMessage> _progress;
    protected int _processId;
    protected CancellationToken _ct;

    public Exporter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }
    

    /// <summary>
    /// baseSettings must be an ExportSettings. The field populator is passed on only for dossier
    /// creation, and the service's boolean result is returned unchanged.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        var settingsPack = baseSettings as Settings.ExportSettings;
        
        switch (settingsPack.ExportType)
        {
            case Settings.ExportSettings.ExportTypes.CreateDossier:
                return new CreateDossierService(_progress, _processId, _ct).Execute(docProcess, settingsPack, pop);
            
            case Settings.ExportSettings.ExportTypes.CreateChildDocuments:
                return new CreateChildDocumentService(_progress, _processId, _ct).Execute(docProcess, settingsPack);
            
           default:
                throw new Exception("Invalid export type");
        }
    }
    

    public void Dispose()
    {
    }
}
