using System;

namespace ralrovan.Search
{
    public delegate void SearchProgressHandler(object sender, SearchProgressEventArgs e);

    public delegate void SearchFoundHandler(object sender, SearchFoundEventArgs e);

    /// <summary>
    /// A forum search engine: logs in, searches and reports every code it finds.
    /// </summary>
    public interface SearchEngine
    {
        event SearchProgressHandler SearchProgressEvent;
        event SearchFoundHandler SearchFoundEvent;
        string Name { get; }
        void Search(string query, string login, string pass);
    }

    public class SearchProgressEventArgs : EventArgs
    {
        public readonly int Percent;

        public SearchProgressEventArgs(int percent)
        {
            Percent = percent;
        }
    }

    public class SearchFoundEventArgs : EventArgs
    {
        /// <summary>The code found, the topic's address and the forum path (A &gt; B).</summary>
        public readonly string Found, Url, Category;

        public SearchFoundEventArgs(string found, string url, string category)
        {
            Found = found;
            Url = url;
            Category = category;
        }
    }
}
