using rallavio.data.model;
using rallavio.Data.Model;
using rallavio.data.service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace rallavio.Data.Service
{
    /// <summary>
    /// Form storage on top of EvneZaDatabase. Writes go through database with dbLock, and reads
    /// go through readOnlyDatabase. One shared instance is handed out through Instance.
    /// </summary>
    public class FormAnswerService : EvneZaDatabase
    {
        private static FormAnswerService _instance;

        public static FormAnswerService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FormAnswerService();
                }

                return _instance ;
            }
        }

        /// <summary>
        /// Protected so that callers go through Instance, while subclasses can still construct.
        /// </summary>
        protected FormAnswerService() { }
        

        /// <summary>
        ///  for answers
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <param name="formAnswerModels"></param>
        /// <returns></returns>
        public async Task SaveFormAnswerQuestionModel(int formId, string formAnswerId, IList<FormAnswerQuestionModel> formAnswerModels)
        {
            // Deleting first makes the saved list replace every stored answer for this form and
            // form answer pair. Without it, a re-save would keep stale answers next to the new
            // ones. An empty list therefore just clears the pair.
            string deleteString = "DELETE FROM FormAnswerQuestionModel where form_id=? and formanswer_id = ?";
            await database.ExecuteAsync(dbLock, deleteString, formId, formAnswerId).ConfigureAwait(false);
            // The inserts run together in one transaction. The delete above runs as a separate
            // statement before them.
            await database.RunInTransactionSaveAsync(dbLock, db =>
            {
                db.InsertAll(formAnswerModels);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Save FormAnswerModel
        /// </summary>
        /// <param name="formAnswerModel"></param>
        /// <returns></returns>
        public async Task<int> SaveFormAnswerModel(FormAnswerModel formAnswerModel)
        {
            return await database.InsertOrReplaceAsync(dbLock, formAnswerModel).ConfigureAwait(false);
        }

        /// <summary>
        /// Save FormModel
        /// </summary>
        /// <param name="formModel"></param>
        /// <returns></returns>
        public async Task<int> SaveFormModel(FormModel formModel)
        {
            // Returns the form's count plus the count from saving its groups. For example, a form
            // with four groups adds the form's result to the result for the four group rows. The
            // groups are saved with insert-or-replace, so re-downloading a form overwrites groups
            // with the same key.
            int count = await database.InsertOrReplaceAsync(dbLock, formModel).ConfigureAwait(false);
            count += await SaveFormGroupModel(formModel.groups);
            return count;
        }

       
        /// <summary>
        /// Return all FormanswerQuestions
        /// </summary>
        /// <param name="status"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public async Task<List<FormAnswerQuestionModel>> GetAnswerQuestionList(FormStatus status,int formId)
        {
            // The join matches each answer row only to its own FormAnswerModel, through form_id
            // and formanswer_id, when that model has the given status. DISTINCT guards against
            // repeated rows. The
            // question filter keeps only ids whose entry in a group's questions JSON has
            // in_summary = 0. Null values are excluded.
            string str = " SELECT distinct faqm.*  FROM FormAnswerQuestionModel AS faqm " +
              "  JOIN FormAnswerModel  as fam " +
               " ON faqm.form_id = fam.form_id " +
               "  AND faqm.formanswer_id = fam.id " +
               "  AND fam.status = ? " +
               "  AND fam.form_id = ? " +
               " where faqm.value IS NOT NULL " +
              " AND faqm.formquestion_id In (SELECT json_extract(json_each.value, '$.id') " +
                                         "    FROM FormGroupModel fgrm, json_each(fgrm.questions) " +
                                         "   WHERE   json_extract(json_each.value, '$.in_summary') = 0) " +
               "  ORDER BY faqm.formquestion_id";
            //return all the formanswerquestionweare interested in.                               
            return await readOnlyDatabase.QuerySaveAsync<FormAnswerQuestionModel>(str, status, formId)
                                  .ConfigureAwait(false);

        }

        /// <summary>
        /// Save All formgroupes
        /// </summary>
        /// <param name="formGroupModels"></param>
        /// <returns></returns>
        public async Task<int> SaveFormGroupModel(IEnumerable<FormGroupModel> formGroupModels)
        {
            return await database.InsertOrReplaceAllAsync(dbLock, formGroupModels).ConfigureAwait(false);
        }

        /// <summary>
        /// Return list of Formanswersgroupmodels
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public async Task<List<FormGroupModel>> GetFormGroupList(int formId)
        {
            string str = "select * from FormGroupModel where form_id=?";
            return await readOnlyDatabase.QuerySaveAsync<FormGroupModel>(str, formId).ConfigureAwait(false);

        }

        /// <summary>
        /// Update FormAnswerModel
        /// </summary>
        /// <param name="formAnswerModel"></param>
        /// <returns></returns>
        public async Task<int> UpdateFormStatus(FormAnswerModel formAnswerModel)
        {
            return await database.UpdateAsync(dbLock, formAnswerModel).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete Form answer data by form_id and form_answr_ud
        /// Get all FormAnswerQuestions and delete each record,
        /// Then delete FormAnswerModel row
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <returns></returns>
        public async Task<int> DeleteFormAnswer(int formId, string formAnswerId,List<FormAnswerQuestionModel> formAnswerQuestionModels)
        {            
            // Each given answer row is deleted one by one. Only the rows passed in are removed,
            // not every stored answer for the pair.
            for(int i = 0; i < formAnswerQuestionModels.Count;i++)
            {
                await database.DeleteAsync(dbLock, formAnswerQuestionModels[i]).ConfigureAwait(false);
            }

            //now delete form answer
            FormAnswerModel formAnswerModel = await GetFormAnswerModelBYFormAnswerIdAsync(formId, formAnswerId);

            if(formAnswerModel != null)
            {
                await database.DeleteAsync(dbLock, formAnswerModel);
            }

            return 0;
        }

        /// <summary>
        /// Return FormAnswerModel
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<List<FormAnswerModel>> GetFormAnswerModelAsync(int formId, int status=0)
        {
            string str = "select * from FormAnswerModel where form_id=?";
            return await readOnlyDatabase.QuerySaveAsync<FormAnswerModel>(str, formId,status).ConfigureAwait(false);

        }

        /// <summary>
        /// Return FormAnswerModel By formAnwerid
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <returns></returns>
        public async Task<FormAnswerModel> GetFormAnswerModelBYFormAnswerIdAsync(int formId, string formAnswerId)
        {
            string str = "select * from FormAnswerModel where form_id=? and id =?";
            // Returns null when no row matches form_id and id.
            return (await readOnlyDatabase.QuerySaveAsync<FormAnswerModel>(str, formId, formAnswerId).ConfigureAwait(false)).FirstOrDefault();
        }


        /// <summary>
        /// Get the latest form that has been downloaded from the server for the form from code eg Pest Mention. 
        /// </summary>
        /// <param name="code"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        public async Task<FormModel> GetAppForm(string code, string lang = "en")
        {
            // When several rows share code and lang, the first row SQLite returns is used. No
            // ordering is applied.
            string query = "select * from FormModel where code=? and lang=?";
            //this is calling the ReadOnlyDatabase database.
            return (await readOnlyDatabase.QuerySaveAsync<FormModel>(query, code, lang).ConfigureAwait(false)).FirstOrDefault();

        }

        /// <summary>
        /// Return form from id
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public async Task<FormModel> GetForm(int formId)
        {
            string str = "select * from FormModel where id=?";
            return (await readOnlyDatabase.QuerySaveAsync<FormModel>(str, formId).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// Return the Status of the form from id and form_answer_id
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <returns></returns>
        public async Task<FormStatus> GetFormStatus(int formId, string formAnswerId)
        {
            // Only the status column is selected, so the other fields of the returned model are
            // left at their defaults. An answer with no stored row counts as unsubmitted.
            string str = "select status from FormAnswerModel where form_id=? and id =?";
            return (await readOnlyDatabase.QuerySaveAsync<FormAnswerModel>(str, formId, formAnswerId).ConfigureAwait(false)).FirstOrDefault()?.status ?? FormStatus.unsubmitted;

        }

        /// <summary>
        /// Return FormAnswerModels with a specific status.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public async Task<IEnumerable<FormAnswerModel>> GetFormsWithStatus(FormStatus status)
        {
            string str = "select * from FormAnswerModel where status=?";
            // The enum is passed as its int value to match the stored status column.
            return await readOnlyDatabase.QuerySaveAsync<FormAnswerModel>(str, (int)status).ConfigureAwait(false);
        }

        /// <summary>
        /// Return FormAnswerQuestionModels based of form_answer id and form id
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <returns></returns>
        public async Task<List<FormAnswerQuestionModel>> GetAnswerQuestionListByFormAnswerId(int formId, string formAnswerId)
        {
            // Like GetAnswerQuestionList, but narrowed to one form answer id instead of a status.
            // It keeps the same in_summary = 0 filter and the same DISTINCT against join
            // duplicates.
            string str = " SELECT distinct faqm.*  FROM FormAnswerQuestionModel AS faqm " +
             " JOIN FormAnswerModel  as fam  ON faqm.form_id = fam.form_id  AND fam.form_id = ? AND faqm.formanswer_id = ?  " +
             " where faqm.value IS NOT NULL " +
              " AND faqm.formquestion_id In (SELECT json_extract(json_each.value, '$.id') " +
                                         "    FROM FormGroupModel fgrm, json_each(fgrm.questions) " +
                                         "   WHERE   json_extract(json_each.value, '$.in_summary') = 0) " +
              "  ORDER BY faqm.formquestion_id";
            return await readOnlyDatabase.QuerySaveAsync<FormAnswerQuestionModel>(str, formId, formAnswerId).ConfigureAwait(false);
        }

        /// <summary>
        /// Get ALL FormAnswerQuestionModels based of form_answer id and form id
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="formAnswerId"></param>
        /// <returns></returns>
        public async Task<List<FormAnswerQuestionModel>> GetAllAnswers(int formId, String formAnswerId)
        {
            // Same as GetAnswerQuestionListByFormAnswerId but without the in_summary filter. Any
            // question id listed in any group's questions JSON qualifies.
            string str = " SELECT distinct faqm.*  FROM FormAnswerQuestionModel AS faqm " +
                    "  JOIN FormAnswerModel  as fam " +
                     " ON faqm.form_id = fam.form_id " +
                     "  AND fam.form_id = ? " +
                     "  AND faqm.formanswer_id = ? " +
                     " where faqm.value IS NOT NULL " +
                    "  AND faqm.formquestion_id In (SELECT json_extract(json_each.value, '$.id') " +
                                               "    FROM FormGroupModel fgrm, json_each(fgrm.questions)) " +
                     "  ORDER BY faqm.formquestion_id";
            return await readOnlyDatabase.QuerySaveAsync<FormAnswerQuestionModel>(str, formId, formAnswerId).ConfigureAwait(false);


        }

    }
}
