/*
 * The composition hands this service the shared HttpClient, but nothing calls a member of it: the
 * model picker reads its fixed list from ModelCatalog in the App project.
 */
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Providers;

public sealed class ModelCatalogService : IModelCatalogService
{
    public ModelCatalogService(HttpClient httpClient)
    {
    }
}
