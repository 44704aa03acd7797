/*
 * Declares the data operations for service packages and their sales: reading and changing
 * packages, listing sales, recording or updating a sale, and posting or cancelling its POS billing
 * by TranId.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface ISeriesDataAccess : IDataAccess
    {
        Task<IEnumerable<Series>> GetSerieses();
        Task<IEnumerable<object>> GetItems(string PType = "10");
        Task<Series> GetSeries(string SeriesId);
        void SaveSeries(Series s);
        void UpdateSeries(Series s);
        void DeleteSeries(Series s);
        IEnumerable<SeriesSales> GetSeriesSalesList();
        Task<string> SaveBillingInfo(SeriesSales s);
        void SaveSeriesSale(SeriesSales s);
        void UpdateSeriesSale(SeriesSales s);
        Task<string> CancelBilling(int TranId);
    }
}
