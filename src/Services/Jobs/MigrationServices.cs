/*
 * Bundles twenty-two helpers, nopCommerce services, a settings object and Squarespace readers into
 * one holder. Each primary-constructor parameter is copied once into a get-only property of the
 * same type, so a consumer takes one argument instead of twenty-two and each reference stays fixed
 * for the holder's lifetime. No null checks are made, so a null parameter is kept as-is in its
 * property.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core.Domain.Media;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>All engine dependencies grouped into one object.</summary>
public class MigrationServices(
    AddressHelper addressHelper,
    ContentImageService contentImageService,
    DimensionHelper dimensionHelper,
    ICurrencyService currencyService,
    ICustomerService customerService,
    IGenericAttributeService genericAttributeService,
    ILocalizationService localizationService,
    IPictureService pictureService,
    IStoreMappingService storeMappingService,
    IUrlRecordService urlRecordService,
    MediaSettings mediaSettings,
    MigrationLogService logService,
    MigrationMapService mapService,
    MigrationRunService runService,
    MigrationSettingsService settingsService,
    MigrationStagingService stagingService,
    SlugHelper slugHelper,
    SquarespaceClient client,
    SquarespaceFileDownloader fileDownloader,
    SquarespacePagedReader pagedReader,
    UploadedFileService uploadedFileService,
    WeightHelper weightHelper)
{
    /// <summary>
    /// Each property has no setter, so changing a dependency means editing the constructor
    /// parameter and its matching property together.
    /// </summary>
    public AddressHelper AddressHelper { get; } = addressHelper;
    public ContentImageService ContentImageService { get; } = contentImageService;
    public DimensionHelper DimensionHelper { get; } = dimensionHelper;
    public ICurrencyService CurrencyService { get; } = currencyService;
    public ICustomerService CustomerService { get; } = customerService;
    public IGenericAttributeService GenericAttributeService { get; } = genericAttributeService;
    public ILocalizationService LocalizationService { get; } = localizationService;
    public IPictureService PictureService { get; } = pictureService;
    public IStoreMappingService StoreMappingService { get; } = storeMappingService;
    public IUrlRecordService UrlRecordService { get; } = urlRecordService;
    /// <summary>
    /// This is a settings object rather than a service; the holder keeps whichever instance was
    /// passed at construction.
    /// </summary>
    public MediaSettings MediaSettings { get; } = mediaSettings;
    /// <summary>
    /// The Migration-prefixed services drop the prefix in their property names, for example
    /// MigrationLogService is exposed as LogService and MigrationRunService as RunService.
    /// </summary>
    public MigrationLogService LogService { get; } = logService;
    public MigrationMapService MapService { get; } = mapService;
    public MigrationRunService RunService { get; } = runService;
    public MigrationSettingsService SettingsService { get; } = settingsService;
    public MigrationStagingService StagingService { get; } = stagingService;
    public SlugHelper SlugHelper { get; } = slugHelper;
    /// <summary>
    /// The Squarespace types drop their prefix too: SquarespaceClient is exposed as Client and
    /// SquarespacePagedReader as PagedReader.
    /// </summary>
    public SquarespaceClient Client { get; } = client;
    public SquarespaceFileDownloader FileDownloader { get; } = fileDownloader;
    public SquarespacePagedReader PagedReader { get; } = pagedReader;
    public UploadedFileService UploadedFileService { get; } = uploadedFileService;
    public WeightHelper WeightHelper { get; } = weightHelper;
}
