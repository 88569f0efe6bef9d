/*
 * Selects every token condition flagged as default, with no org filter.
 */
using Ardalis.Specification;

namespace ApplicationCore.Specifications;

public class DefaultTokenConditionSpecification : Specification<TokenCondition>
{
    public DefaultTokenConditionSpecification()
    {
        _ = Query
            .Where(x => x.DefaultCondition);
    }
}
