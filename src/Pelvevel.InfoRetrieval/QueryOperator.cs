/*
 * Boolean operator that SolrQueryLayer writes by name between query terms.
 */
namespace Pelvevel.InfoRetrieval
{
    public enum QueryOperator
    {
        AND,
        OR
    }
}
