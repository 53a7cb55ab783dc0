// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins that can't be had
// here. The source class: found by [SourceType("SampleSource", ...)] (the key NormalizeToKey makes of "Sample
// Source"), built by SourceOperation.GetInstanceOfType with every constructor argument resolved from the program's
// ROOT provider (so only singletons are taken: ApiConfig, IServiceScopeFactory, and the plug-in's own
// SampleSourceSetting); database work opens its own scope per call.

using LorlaNor.Abstract.Entities.Sample;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core;
using LorlaNor.Core.Attributes;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Domain.Internal.Enums;
using Microsoft.Extensions.DependencyInjection;
using SourceEntity = EntityModel.Internal.Source;

namespace LorlaNor.Source.Sample
{
    [SourceType(SampleSource.Key, SampleSource.Name)]
    public class SampleSource : IAbstract
    {
        public const string Key = "SampleSource";
        public const string Name = "Sample Source";
        /// <summary>How many rows "Sample Sources" returns when the setting is missing or not positive.</summary>
        public const int DefaultPageSize = 50;

        private readonly ApiConfig _config;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly SampleSourceSetting _setting;

        public SampleSource(ApiConfig config, IServiceScopeFactory scopeFactory, SampleSourceSetting setting)
        {
            _config = config;
            _scopeFactory = scopeFactory;
            _setting = setting;
        }

        private int PageSize => _setting != null && _setting.PageSize > 0 ? _setting.PageSize : DefaultPageSize;

        private async Task<TResult> WithSources<TResult>(Func<IRepository<SourceEntity>, Task<TResult>> work)
        {
            using var scope = _scopeFactory.CreateScope();
            return await work(scope.ServiceProvider.GetRequiredService<IRepository<SourceEntity>>());
        }

        /// <summary>
        /// The program's Source rows (ordered by id, at most SampleSourceSetting.PageSize), optionally only
        /// those whose name contains <paramref name="nameFilter"/> (ignoring case).
        /// </summary>
        [DisplayName("Sample Sources")]
        [Show]
        [RequestType(RequestTypeName.Get)]
        public Task<List<SourceEntity>> GetSourcesAsync(string nameFilter) => WithSources(async repository =>
        {
            var rows = string.IsNullOrEmpty(nameFilter)
                ? await repository.GetFilter(x => true, true)
                : await repository.GetFilter(x => x.SourceName.ToLower().Contains(nameFilter.ToLower()), true);
            return rows.OrderBy(x => x.SourceID).Take(PageSize).ToList();
        });

        /// <summary>One sample product turned into the target model (see <see cref="Convert"/>).</summary>
        [DisplayName("Sample Convert Product")]
        [Show]
        [RequestType(RequestTypeName.Post)]
        public TargetProductModel ConvertProduct(SampleProductModel product, ProjectMethodInfoModel projectMethodInfo)
        {
            if (product == null)
                throw new ArgumentNullException(nameof(product), "Sample Convert Product needs a SampleProductModel.");
            return Convert(product);
        }

        /// <summary>"{sku}: {quantity}" — e.g. "ABC-1: 5".</summary>
        [DisplayName("Sample Stock Line")]
        [Show]
        [RequestType(RequestTypeName.Get)]
        public string FormatStockLine(string sku, int quantity) => $"{sku}: {quantity}";

        /// <summary>Every given sample product turned into the target model, in order; none given, none back.</summary>
        [IntegrationMethod(DisplayName = "Sample Read Products", OperationKind = OperationKind.Read, EntityType = 1)]
        [CallbackMethod(DisplayName = "Sample Products Callback", EntityType = 1)]
        public Task<List<TargetProductModel>> ReadProductsAsync(List<SampleProductModel> products,
            ProjectMethodInfoModel projectMethodInfo) =>
            Task.FromResult((products ?? new List<SampleProductModel>()).Where(p => p != null).Select(Convert).ToList());

        /// <summary>
        /// SourceID (as text) → SourceName of the program's Source rows whose name contains
        /// <paramref name="search"/> (ignoring case); all rows when it is empty.
        /// </summary>
        [LookupMethod(DisplayName = "Sample Source Lookup")]
        public Task<Dictionary<string, string>> LookupSourcesAsync(string search) => WithSources(async repository =>
        {
            var rows = string.IsNullOrEmpty(search)
                ? await repository.GetFilter(x => true, true)
                : await repository.GetFilter(x => x.SourceName.ToLower().Contains(search.ToLower()), true);
            return rows.OrderBy(x => x.SourceID).ToDictionary(x => x.SourceID.ToString(), x => x.SourceName);
        });

        /// <summary>
        /// Succeeds when ApiConfig.SourcePath exists and LorlaNor.Abstract.Entities.dll sits next to this plug-in
        /// (GetSourceTargetTypes loads it from there); the message says what was found or what is missing.
        /// </summary>
        public Task<SourceTestReponse> SourceConnectTestAsync()
        {
            var sourcePath = string.IsNullOrEmpty(_config?.SourcePath) ? null : Path.GetFullPath(_config.SourcePath);
            var pluginFolder = Path.GetDirectoryName(typeof(SampleSource).Assembly.Location);
            var entities = string.IsNullOrEmpty(pluginFolder)
                ? null
                : Path.Combine(pluginFolder, "LorlaNor.Abstract.Entities.dll");

            string message;
            bool success;
            if (sourcePath == null)
            {
                success = false;
                message = "Sample source: ApiConfig.SourcePath is not set.";
            }
            else if (!Directory.Exists(sourcePath))
            {
                success = false;
                message = $"Sample source: source path '{sourcePath}' does not exist.";
            }
            else if (entities == null || !File.Exists(entities))
            {
                success = false;
                message = $"Sample source: LorlaNor.Abstract.Entities.dll is missing from '{pluginFolder}'.";
            }
            else
            {
                success = true;
                message = $"Sample source: source path '{sourcePath}' exists and '{entities}' is present.";
            }

            return Task.FromResult(new SourceTestReponse { Success = success, Message = message });
        }

        /// <summary>
        /// Sku → Code, Name → Title, Price, Quantity + the variants' quantities → Stock, each variant
        /// (Code, Color, Quantity → Stock), Brand (Name, Country) when present.
        /// </summary>
        public static TargetProductModel Convert(SampleProductModel product)
        {
            var variants = (product.Variants ?? new List<SampleVariantModel>()).Where(v => v != null).ToList();
            return new TargetProductModel
            {
                Code = product.Sku,
                Title = product.Name,
                Price = product.Price,
                Stock = product.Quantity + variants.Sum(v => v.Quantity),
                Variants = variants.Select(v => new TargetVariantModel { Code = v.Code, Color = v.Color, Stock = v.Quantity }).ToList(),
                Brand = product.Brand == null ? null : new TargetBrandModel { Name = product.Brand.Name, Country = product.Brand.Country }
            };
        }
    }
}
