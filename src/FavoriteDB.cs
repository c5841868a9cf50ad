/*
 * Stores favorites on the shared SQLite connection, creating the table when constructed, and
 * treats the URL as the identity when adding: a null favorite, a blank URL or one already saved is
 * refused. Lookups by id or URL return null when nothing matches, and the list comes back ordered
 * by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class FavoriteDB
	{
		private const string TAG = "FavoriteDB";

		private readonly SQLiteConnection _db;

		public FavoriteDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<Favorite> ();
		}

		// False when the url is already a favorite.
		public bool AddFavorite (Favorite favorite)
		{
			if (favorite == null || string.IsNullOrWhiteSpace (favorite.Url) || IsExists (favorite.Url))
				return false;
			// Insert sets favorite.Id to the new row's key, which the log line then shows.
			_db.Insert (favorite);
			TraceLog.Verbose (TAG, "Added favorite {0}: {1}", favorite.Id, favorite.Url);
			return true;
		}

		public bool IsExists (string url)
		{
			return FindFavoriteByUrl (url) != null;
		}

		public Favorite FindFavorite (int id)
		{
			return _db.Table<Favorite> ().Where (f => f.Id == id).FirstOrDefault ();
		}

		public Favorite FindFavoriteByUrl (string url)
		{
			if (string.IsNullOrEmpty (url))
				return null;
			return _db.Table<Favorite> ().Where (f => f.Url == url).FirstOrDefault ();
		}

		public List<Favorite> GetFavorites ()
		{
			return _db.Table<Favorite> ().OrderBy (f => f.Id).ToList ();
		}

		public void DeleteFavorite (int id)
		{
			_db.Table<Favorite> ().Delete (f => f.Id == id);
			TraceLog.Verbose (TAG, "Deleted favorite {0}", id);
		}
	}
}
