// Stand-in for Orchard Core's shape factory (OrchardCore.DisplayManagement): creates a shape of a type around a new, initialized model.
using OrchardCore.DisplayManagement.Shapes;

namespace OrchardCore.DisplayManagement;

public interface IShapeFactory
{
    Task<Shape> CreateAsync<TModel>(string shapeType, Action<TModel> initialize)
        where TModel : class, new();
}

internal sealed class ShapeFactory : IShapeFactory
{
    public Task<Shape> CreateAsync<TModel>(string shapeType, Action<TModel> initialize)
        where TModel : class, new()
    {
        var model = new TModel();
        initialize(model);
        return Task.FromResult(new Shape { ShapeType = shapeType, Model = model });
    }
}
