/*
 * Asynchronous contract that produces the next set of question prompts from a learning context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Seed.Core.Abstractions;

public interface IQuestionEngine
{
    Task<IReadOnlyCollection<QuestionPrompt>> GenerateNextAsync(
        LearningContext context,
        CancellationToken cancellationToken = default);
}
