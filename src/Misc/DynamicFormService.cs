/*
 * Looks up a stored form definition by its slug name through the injected query repository and
 * hands that record's FormBuilderJson to DynamicFormConverter. The converter either builds the
 * form or shapes supplied rows into a data-grid Item. Each call runs its own lookup, and nothing
 * is cached.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.DynamicForm;
using LorlaNor.Core.DynamicForm.Models;

namespace LorlaNor.Services.Misc;

public class DynamicFormService: IDynamicFormService
{
    private readonly IQueryRepository<DynamicForm> _dynamicFormDatabase;
    public DynamicFormService(IQueryRepository<DynamicForm> dynamicFormDatabase)
    {
        _dynamicFormDatabase = dynamicFormDatabase;
    }
    public async Task<object> GetDynamicForm(string formName)
    {
        // Matches the slug exactly and keeps only the first result the repository returns.
        DynamicForm dynamicForm = (await _dynamicFormDatabase.GetFilter(x=> x.DynamicFormSlugName == formName)).FirstOrDefault();
        return DynamicFormConverter.ToDynamicForm(dynamicForm.FormBuilderJson, formName);
    }
    
    /// <summary>
    /// Row dictionaries and plain objects take separate overloads, each reaching the converter
    /// overload for its row type.
    /// </summary>
    public async Task<Item> ToDataGridItem(List<Dictionary<string, Object>> data, string formName, string itemName) 
    {
        DynamicForm dynamicForm = (await _dynamicFormDatabase.GetFilter(x=> x.DynamicFormSlugName == formName)).FirstOrDefault();
        // Here formName only selects the record; unlike GetDynamicForm, it is not passed to the
        // converter, which gets itemName instead.
        return DynamicFormConverter.ToDefaultDataGrid(data, dynamicForm.FormBuilderJson, itemName);
    }
    
    public async Task<Item> ToDataGridItem(List<object> data, string formName, string itemName) 
    {
        DynamicForm dynamicForm = (await _dynamicFormDatabase.GetFilter(x=> x.DynamicFormSlugName == formName)).FirstOrDefault();
        return DynamicFormConverter.ToDefaultDataGrid(data, dynamicForm.FormBuilderJson, itemName);
    }
}
